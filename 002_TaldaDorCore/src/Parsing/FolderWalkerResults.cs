namespace TaldaDor.Core.Parsing;

/// <summary>
/// Complete is false after budget expiry, and the counts then cover only the visited directories.
/// </summary>
public sealed record FolderSizeResult(
    long LocalBytes,
    long LocalFileCount,
    long CloudOnlyFileCount,
    bool Complete,
    int InaccessibleDirectories);

public sealed record FileSearchResult(
    IReadOnlyList<DirEntry> Matches,
    bool Complete,
    int InaccessibleDirectories);
