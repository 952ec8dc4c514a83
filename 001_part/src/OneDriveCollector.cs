using System.Collections;
using Microsoft.Win32;
using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

/// <summary>OneDrive accounts, synced libraries, and whether Desktop, Documents and Pictures are backed up.</summary>
internal static class OneDriveCollector
{
    /// <summary>How long the sizing of all known folders may take together.</summary>
    private static readonly TimeSpan SizingAllowance = TimeSpan.FromSeconds(20);

    public static OneDriveSection Collect(Snapshot s)
    {
        OneDriveSection section = new();
        using (RegistryKey? accounts = Reg.Open(RegistryHive.CurrentUser, OneDriveParser.AccountsKey))
        {
            foreach (var (name, key) in Reg.SubKeys(accounts))
            {
                using (key)
                    if (OneDriveParser.ParseAccount(name, Reg.Values(key)!) is { } account)
                        section.Accounts.Add(account);
            }
        }
        using (RegistryKey? providers = Reg.Open(RegistryHive.CurrentUser, OneDriveParser.ProvidersKey))
        {
            foreach (var (id, key) in Reg.SubKeys(providers))
            {
                using (key)
                    if (OneDriveParser.ParseLibrary(id, Reg.Values(key)!) is { } library)
                        section.Libraries.Add(library);
            }
        }

        // The environment is used to expand raw values such as %USERPROFILE%\Desktop.
        Dictionary<string, string> environment = Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string)e.Value!);
        // One 20-second budget is shared by all known folders, so later folders may get little or
        // no time.
        WalkBudget budget = new(TimeProvider.System, SizingAllowance);
        using RegistryKey? shellFolders = Reg.Open(RegistryHive.CurrentUser, OneDriveParser.UserShellFoldersKey);
        foreach (var (name, registryName) in OneDriveParser.KnownFolders)
        {
            // The value is read unexpanded so that ResolveKnownFolder does the expansion itself.
            string? raw = shellFolders?.GetValue(registryName, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
            KnownFolderState folder = OneDriveParser.ResolveKnownFolder(name, raw, environment, section.Accounts);
            // A folder missing on disk is still listed, just without sizes.
            if (folder.Path != null && Directory.Exists(folder.Path))
            {
                FolderSizeResult size = FolderWalker.MeasureLocalSize(folder.Path, new DirectoryLister(), budget);
                folder.LocalBytes = size.LocalBytes;
                folder.LocalFileCount = size.LocalFileCount;
                folder.CloudOnlyFileCount = size.CloudOnlyFileCount;
                // A size counts as complete only when the walk finished within budget and every
                // directory could be opened.
                folder.SizeComplete = size.Complete && size.InaccessibleDirectories == 0;
            }
            section.KnownFolders.Add(folder);
        }
        return section;
    }
}
