namespace TaldaDor.Core.Parsing;

/// <summary>One file read from a browser's <c>User Data</c> folder: its text, or the reason it could not be read.</summary>
public readonly record struct BrowserFile(string? Text, string? Problem)
{
    /// <summary>True when a record was opened: its text read, or its failure recorded. False only when it was never there.</summary>
    public bool Exists => Text is not null || Problem is not null;
}

/// <summary>
/// One browser's <c>User Data</c> folder as <see cref="BrowserProfileParser"/> reads it: its
/// <c>Local State</c>, each profile's <c>Preferences</c> and whether a <c>Bookmarks</c> file exists.
/// </summary>
public interface IBrowserUserData
{
    /// <summary>Whether the folder was there at all; false means the browser is simply not installed here.</summary>
    bool Exists { get; }
    /// <summary>
    /// A missing file returns both Text and Problem as null, which makes Exists false.
    /// </summary>
    BrowserFile ReadLocalState();
    BrowserFile ReadPreferences(string directory);
    /// <summary>
    /// Only existence is checked; the file's contents are not read.
    /// </summary>
    bool BookmarksFileExists(string directory);
    /// <summary>
    /// Results are filtered through IsProfileDirectory here, so implementations may return any
    /// folder names.
    /// </summary>
    IEnumerable<string> DirectoriesWithPreferences();
}
