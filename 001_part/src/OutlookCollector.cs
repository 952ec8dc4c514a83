using Microsoft.Win32;
using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

/// <summary>Classic Outlook and Outlook (new): installs, accounts, and the .pst files referenced or on disk.</summary>
internal static class OutlookCollector
{
    private const string ClickToRunKey = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
    private static readonly TimeSpan SearchAllowance = TimeSpan.FromSeconds(15);

    /// <summary>Needs the OneDrive section already read: its folders are searched first, its SharePoint libraries not at all.</summary>
    public static OutlookSection Collect(Snapshot s)
    {
        OutlookSection section = new();
        List<PstProfileReference> references = new();
        // Classic fills references on the way, and they must be there before PstParser.Merge
        // below.
        OutlookParser.Apply(section, Classic(references), NewOutlook());

        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string profileRoot = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        PstScanPlan plan = PstScanPlanner.Build(profileRoot, local,
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            s.OneDrive.KnownFolders.Select(f => f.Path!), s.OneDrive.Libraries);
        // One 15-second budget covers every root; the profile root comes last, so priority roots
        // get time first.
        WalkBudget budget = new(TimeProvider.System, SearchAllowance);
        DirectoryLister lister = new();
        List<DirEntry> found = new();
        bool complete = true;
        // The priority roots are walked with profilePass false, then the profile root with true,
        // letting ShouldSkip tell the passes apart.
        foreach (var (root, profilePass) in plan.PriorityRoots.Select(r => (r, false)).Append((plan.ProfileRoot, true)))
        {
            // A missing root is skipped and does not make the search partial.
            if (!Directory.Exists(root))
                continue;
            FileSearchResult result = FolderWalker.FindFiles(root, lister, budget, IsDataFile, d => plan.ShouldSkip(d, profilePass));
            found.AddRange(result.Matches);
            // The result is complete only if every root that was walked finished.
            complete &= result.Complete;
        }
        if (!complete)
            section.MarkPartial("the search for .pst files stopped early, so some may be missing");

        section.Files = PstParser.Merge(references,
            found.Select(f => new PstDiskEntry(f.FullPath, f.Length, f.LastWriteUtc)),
            path => File.Exists(path) ? new PstDiskEntry(path, new FileInfo(path).Length, File.GetLastWriteTimeUtc(path)) : null);
        return section;
    }

    /// <summary>
    /// Both .pst and .ost files match, ignoring case.
    /// </summary>
    private static bool IsDataFile(DirEntry entry) =>
        entry.Name.EndsWith(".pst", StringComparison.OrdinalIgnoreCase) || entry.Name.EndsWith(".ost", StringComparison.OrdinalIgnoreCase);

    /// <summary>Classic Outlook's install, profiles and accounts; collects each profile's .pst references on the way.</summary>
    private static ClassicOutlookFacts Classic(List<PstProfileReference> references)
    {
        bool installed = false;
        string? version = null, defaultProfile = null;
        int? useNewOutlook = null;
        List<ClassicAccountEntry> accounts = new();
        // Every version is read, and later ones overwrite: version comes from the last installed
        // one, DefaultProfile from the last non-null one, and UseNewOutlook from the last DWORD
        // found.
        foreach (string office in PstParser.OfficeVersions)
        {
            using (RegistryKey? machine = Reg.Open(RegistryHive.LocalMachine, $@"SOFTWARE\Microsoft\Office\{office}\Outlook"))
            {
                if (machine != null)
                {
                    installed = true;
                    // The Click-to-Run version is preferred; otherwise the version folder name is
                    // used.
                    version = Reg.String(RegistryHive.LocalMachine, ClickToRunKey, "VersionToReport") ?? office;
                }
            }
            string outlook = $@"Software\Microsoft\Office\{office}\Outlook";
            defaultProfile = Reg.String(RegistryHive.CurrentUser, outlook, "DefaultProfile") ?? defaultProfile;
            if (Reg.Value(RegistryHive.CurrentUser, outlook + @"\Preferences", "UseNewOutlook") is int useNew)
                useNewOutlook = useNew;

            using RegistryKey? profiles = Reg.Open(RegistryHive.CurrentUser, outlook + @"\Profiles");
            foreach (var (profileName, profile) in Reg.SubKeys(profiles))
            {
                using (profile)
                {
                    using (RegistryKey? container = profile.OpenSubKey(OutlookParser.AccountsContainerKey))
                    {
                        foreach (var (_, account) in Reg.SubKeys(container))
                        {
                            using (account)
                                accounts.Add(new ClassicAccountEntry(profileName,
                                    OutlookParser.AccountValueNames.ToDictionary(n => n, n => Text(account.GetValue(n)))));
                        }
                    }
                    FindPstReferences(profile, profileName, references);
                }
            }
        }
        return new ClassicOutlookFacts
        {
            Installed = installed,
            Version = version,
            DefaultProfile = defaultProfile,
            Accounts = accounts,
            UseNewOutlook = useNewOutlook
        };
    }

    /// <summary>The .pst path value anywhere under a profile.</summary>
    private static void FindPstReferences(RegistryKey key, string profileName, List<PstProfileReference> references)
    {
        // This recurses through every subkey of the profile, disposing each one after its visit.
        if (key.GetValue(PstParser.PstPathValueName) is byte[] data && PstParser.DecodePstPath(data) is { } path)
            references.Add(new PstProfileReference(path, profileName));
        foreach (var (_, sub) in Reg.SubKeys(key))
        {
            using (sub)
                FindPstReferences(sub, profileName, references);
        }
    }

    private static NewOutlookFacts NewOutlook()
    {
        string? package;
        // The first package whose name starts with the prefix is taken.
        using (RegistryKey? packages = Reg.Open(RegistryHive.CurrentUser, InstalledAppsCollector.PackageRepositoryKey))
            package = packages?.GetSubKeyNames().FirstOrDefault(n => n.StartsWith(OutlookParser.NewOutlookPackagePrefix, StringComparison.OrdinalIgnoreCase));
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Olk", "UserSettings.json");
        string? json = null;
        // A read failure leaves json null; presence is checked separately, so an unreadable file
        // still shows as present.
        try { json = File.ReadAllText(settings); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return new NewOutlookFacts
        {
            Installed = package != null,
            PackageFullName = package,
            UserSettingsJson = json,
            SettingsFilePresent = File.Exists(settings)
        };
    }

    /// <summary>Account values are text, or UTF-16 text in a REG_BINARY.</summary>
    private static string? Text(object? value) => value switch
    {
        string text => text,
        byte[] data => PstParser.DecodeUnicodeValue(data),
        _ => null
    };
}
