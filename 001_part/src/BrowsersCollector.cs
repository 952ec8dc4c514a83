using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

/// <summary>Chrome and Edge profiles, from each browser's User Data folder under the local app data.</summary>
internal static class BrowsersCollector
{
    public static BrowsersSection Collect(Snapshot s)
    {
        BrowsersSection section = new();
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var (browser, relative) in BrowserProfileParser.Browsers)
        {
            // The backslash-separated relative path is joined part by part, so "A\B" becomes
            // local\A\B.
            string folder = Path.Combine(new[] { local }.Concat(relative.Split('\\')).ToArray());
            BrowserProfileParser.AddBrowser(section, browser, new UserDataFolder(folder));
        }
        return section;
    }

    /// <summary>A browser's User Data folder on disk.</summary>
    private sealed class UserDataFolder : IBrowserUserData
    {
        private readonly string _folder;

        public UserDataFolder(string folder) => _folder = folder;

        public bool Exists => Directory.Exists(_folder);

        public BrowserFile ReadLocalState() => Read(Path.Combine(_folder, BrowserProfileParser.LocalStateFile));

        public BrowserFile ReadPreferences(string directory) =>
            Read(Path.Combine(_folder, directory, BrowserProfileParser.PreferencesFile));

        public bool BookmarksFileExists(string directory) =>
            File.Exists(Path.Combine(_folder, directory, BrowserProfileParser.BookmarksFile));

        /// <summary>
        /// Only directories that hold a Preferences file count as profiles; the result is the bare
        /// directory name, not the full path.
        /// </summary>
        public IEnumerable<string> DirectoriesWithPreferences() =>
            Directory.EnumerateDirectories(_folder)
                .Where(d => File.Exists(Path.Combine(d, BrowserProfileParser.PreferencesFile)))
                .Select(Path.GetFileName);

        /// <summary>A missing file gives neither text nor problem; a file too large or unreadable gives the problem.</summary>
        private static BrowserFile Read(string path)
        {
            if (!File.Exists(path))
                return default;
            try
            {
                // The size is checked before reading, so an oversized file is reported but never
                // loaded.
                if (new FileInfo(path).Length > BrowserProfileParser.MaxFileBytes)
                    return new BrowserFile(null, "file larger than " + TaldaDor.Core.Report.Format.Bytes(BrowserProfileParser.MaxFileBytes));
                return new BrowserFile(File.ReadAllText(path), null);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors become a problem text; any other exception propagates
                // to the caller.
                return new BrowserFile(null, ex.Message);
            }
        }
    }
}
