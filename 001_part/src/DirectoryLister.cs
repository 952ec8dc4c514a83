using System.IO.Enumeration;
using TaldaDor.Core.Parsing;

/// <summary>Lists the direct entries of one folder.</summary>
internal sealed partial class DirectoryLister : IDirectoryLister
{
    /// <summary>
    /// Inaccessible entries are not skipped, so enumeration raises access errors instead of
    /// silently leaving them out; hidden and system entries are listed too.
    /// </summary>
    private static readonly EnumerationOptions Options = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = false,
        AttributesToSkip = default(FileAttributes),
        ReturnSpecialDirectories = false
    };

    public IEnumerable<DirEntry> List(string path)
    {
        // Lazy: nothing is read until the caller enumerates.
        return new FileSystemEnumerable<DirEntry>
        (
            path,
            static (ref FileSystemEntry entry) => ToDirEntry(ref entry),
            Options
        );
    }

    private static DirEntry ToDirEntry(ref FileSystemEntry entry) =>
        new(entry.ToFullPath(), entry.FileName.ToString(), entry.Attributes, entry.Length, entry.LastWriteTimeUtc);
}
