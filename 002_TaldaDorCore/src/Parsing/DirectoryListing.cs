using System.IO;

namespace TaldaDor.Core.Parsing;

/// <summary>Physical fact about a directory entry, independent of whether it could later be read or deleted.</summary>
public readonly record struct DirEntry(string FullPath, string Name, FileAttributes Attributes, long Length, DateTimeOffset LastWriteUtc)
{
    /// <summary>True for a directory; its reparse state, if any, is in <see cref="Attributes"/>.</summary>
    public bool IsDirectory => (Attributes & FileAttributes.Directory) != 0;
}

/// <summary>Lists the direct entries of one folder; throws when the folder can't be read.</summary>
public interface IDirectoryLister
{
    IEnumerable<DirEntry> List(string path);
}

/// <summary>
/// A deadline for a read or a scan: expired once its allowance has passed on the given clock, or
/// once its cancellation is requested.
/// </summary>
public sealed class WalkBudget
{
    private readonly TimeProvider _clock;
    private readonly TimeSpan _allowance;
    private readonly CancellationToken _cancellation;
    private readonly long _start;

    public WalkBudget(TimeProvider clock, TimeSpan allowance, CancellationToken cancellation = default)
    {
        _clock = clock;
        _allowance = allowance;
        _cancellation = cancellation;
        // The clock starts at construction, not at first use, so time spent before the scan counts
        // against the allowance.
        _start = _clock.GetTimestamp();
    }

    /// <summary>
    /// With &gt;=, a zero allowance is already expired. Cancellation expires the budget regardless
    /// of time.
    /// </summary>
    public bool Expired => _cancellation.IsCancellationRequested || _clock.GetElapsedTime(_start) >= _allowance;
}
