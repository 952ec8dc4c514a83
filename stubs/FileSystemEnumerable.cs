// Stand-in for .NET's System.IO.Enumeration, which net48 does not have: only the members
// DirectoryLister uses, enumerating one folder for real through DirectoryInfo.
namespace System.IO.Enumeration;

/// <summary>One entry of the folder being enumerated.</summary>
internal ref struct FileSystemEntry
{
    private readonly FileSystemInfo _info;

    internal FileSystemEntry(FileSystemInfo info) => _info = info;

    public ReadOnlySpan<char> FileName => _info.Name.AsSpan();
    public FileAttributes Attributes => _info.Attributes;
    public long Length => _info is FileInfo file ? file.Length : 0;
    public DateTimeOffset LastWriteTimeUtc => new(_info.LastWriteTimeUtc, TimeSpan.Zero);
    public bool IsDirectory => (_info.Attributes & FileAttributes.Directory) != 0;
    public string ToFullPath() => _info.FullName;
}

/// <summary>Lazily lists a folder's entries, transformed, honouring the options' skips.</summary>
internal class FileSystemEnumerable<TResult> : IEnumerable<TResult>
{
    public delegate TResult FindTransform(ref FileSystemEntry entry);

    private readonly string _directory;
    private readonly FindTransform _transform;
    private readonly EnumerationOptions _options;

    public FileSystemEnumerable(string directory, FindTransform transform, EnumerationOptions? options = null)
    {
        _directory = directory;
        _transform = transform;
        _options = options ?? new EnumerationOptions();
    }

    /// <summary>
    /// Unlike .NET's class, this stub has no ShouldIncludePredicate or ShouldRecursePredicate, so
    /// every entry not skipped by attributes is returned and every subfolder is entered.
    /// </summary>
    public IEnumerator<TResult> GetEnumerator()
    {
        var pending = new Queue<DirectoryInfo>();
        pending.Enqueue(new DirectoryInfo(_directory));
        while (pending.Count > 0)
        {
            IEnumerable<FileSystemInfo> entries;
            try
            {
                entries = pending.Dequeue().GetFileSystemInfos();
            }
            catch (Exception ex) when (_options.IgnoreInaccessible && ex is UnauthorizedAccessException or System.Security.SecurityException)
            {
                continue;
            }
            foreach (FileSystemInfo info in entries)
            {
                if ((info.Attributes & _options.AttributesToSkip) != 0)
                    continue;
                if (_options.RecurseSubdirectories && info is DirectoryInfo sub)
                    pending.Enqueue(sub);
                yield return Transform(info);
            }
        }
    }

    private TResult Transform(FileSystemInfo info)
    {
        var entry = new FileSystemEntry(info);
        return _transform(ref entry);
    }

    Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
