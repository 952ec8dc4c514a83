using TaldaDor.Core.Collection;
using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;
using TaldaDor.Core.Report;

/// <summary>The rules the scan rests on, one group per rule.</summary>
public class RulesTests
{
    /// <summary>
    /// A device join to Entra alongside a domain gives Hybrid, but a workplace registration never
    /// outranks the domain.
    /// </summary>
    [Theory]
    [InlineData(NetJoinStatus.Domain, AadJoinKind.Device, "Hybrid")]
    [InlineData(NetJoinStatus.Workgroup, AadJoinKind.Device, "Entra joined")]
    [InlineData(NetJoinStatus.Domain, AadJoinKind.Workplace, "Domain")]
    [InlineData(NetJoinStatus.Workgroup, AadJoinKind.Workplace, "Entra registered")]
    [InlineData(NetJoinStatus.Unjoined, AadJoinKind.None, "Workgroup")]
    [InlineData(NetJoinStatus.Unknown, AadJoinKind.None, "Unknown")]
    public void Join_type_puts_hybrid_first(NetJoinStatus net, AadJoinKind aad, string expected)
    {
        JoinStateSection section = new();
        JoinStateClassifier.Apply(new JoinRaw(net, "CONTOSO", aad, "t-1", "Contoso", "ana@contoso.com"), section);

        Assert.Equal(expected, section.JoinType);
        // The domain name is kept only when domain-joined, and the tenant only when there is some
        // Entra join.
        Assert.Equal(net == NetJoinStatus.Domain ? "CONTOSO" : null, section.DomainName);
        Assert.Equal(aad == AadJoinKind.None ? null : "Contoso", section.TenantDisplayName);
        // Only an unknown join leaves the section partial.
        Assert.Equal(expected == "Unknown" ? "partial" : "collected", section.Status);
    }

    /// <summary>
    /// Completed setup means on, an auth error on top of it means paused, and an explicit refusal
    /// of sync means off. A username without an account id is unknown, and unreadable JSON is
    /// unknown with a problem recorded.
    /// </summary>
    [Theory]
    [InlineData("{\"google\":{\"services\":{\"account_id\":\"g1\"}},\"account_info\":[{\"gaia\":\"g1\",\"email\":\"a@x.com\"}],\"sync\":{\"has_setup_completed\":true}}", "likely_on")]
    [InlineData("{\"google\":{\"services\":{\"account_id\":\"g1\"}},\"account_info\":[{\"gaia\":\"g1\",\"email\":\"a@x.com\"}],\"sync\":{\"has_setup_completed\":true,\"cached_persistent_auth_error\":true}}", "likely_paused")]
    [InlineData("{\"google\":{\"services\":{\"account_id\":\"g1\",\"consented_to_sync\":false}},\"account_info\":[{\"gaia\":\"g1\",\"email\":\"a@x.com\"}]}", "likely_off")]
    [InlineData("{\"google\":{\"services\":{\"username\":\"a@x.com\"}}}", "unknown")]
    [InlineData("{}", "not_signed_in")]
    [InlineData("{not json", "unknown")]
    public void Browser_sync_state_comes_from_the_profile_flags(string preferences, string expected)
    {
        BrowserProfile profile = BrowserProfileParser.BuildProfile("Chrome", new BrowserProfileParser.ProfileEntry("Default"),
            new BrowserFile(preferences, null), false, out string? problem);

        Assert.Equal(expected, profile.SyncState);
        Assert.Equal(preferences == "{not json" ? "not valid JSON" : null, problem);
        // Only off and not signed in need a manual export; paused and unknown do not.
        Assert.Equal(expected is "likely_off" or "not_signed_in", SectionSummarizer.NeedsManualExport(profile));
    }

    [Fact]
    public void Outlook_accounts_map_from_both_clients()
    {
        Dictionary<string, string?> imap = new() { ["Service Name"] = "POP3", ["IMAP Server"] = "imap.x.com", ["POP3 Server"] = "pop.x.com", ["Account Name"] = "ana@x.com" };
        // The service is named POP3, but an IMAP server entry wins for both kind and server.
        OutlookAccount? mapped = OutlookParser.MapClassicAccount(new ClassicAccountEntry("Work", imap!));
        Assert.Equal(("IMAP", "imap.x.com", "ana@x.com", (string?)null), (mapped!.Kind, mapped.Server, mapped.EmailAddress, mapped.DisplayName));
        // A data-file service entry is not an account, so it maps to null.
        Assert.Null(OutlookParser.MapClassicAccount(new ClassicAccountEntry("Work", new Dictionary<string, string?> { ["Service Name"] = "MSPST MS" }!)));

        OutlookSection section = new();
        OutlookParser.Apply(section,
            new ClassicOutlookFacts { Installed = true, Accounts = { new ClassicAccountEntry("Work", imap!) } },
            new NewOutlookFacts { UserSettingsJson = "{\"AccountLocalBackup\":\"[{\\\"emailAddress\\\":\\\"ana@contoso.com\\\",\\\"accountType\\\":\\\"Office365\\\"}]\"}" });
        // Classic accounts are listed before those of the new client.
        Assert.Equal(new[] { "classic IMAP", "new Microsoft 365 ana@contoso.com" },
            section.Accounts.Select(a => a.Client == "new" ? $"new {a.Kind} {a.EmailAddress}" : $"classic {a.Kind}"));
        // The new client counts as installed from its settings alone.
        Assert.True(section.New.Installed);
        // Two installed clients do not by themselves pick a default.
        Assert.Null(section.DefaultClient);

        OutlookSection identities = new();
        OutlookParser.Apply(identities, new ClassicOutlookFacts(), new NewOutlookFacts
        {
            UserSettingsJson = "{\"Identities\":{\"IdentityMap\":{\"ana@contoso.com\":\"0\"},\"IdentityProperties\":{\"0\":{\"1\":\"1\"}}}}"
        });
        // Without AccountLocalBackup, accounts come from the identity map instead.
        Assert.Equal(("ana@contoso.com", "Microsoft 365"), (Assert.Single(identities.Accounts).EmailAddress, identities.Accounts[0].Kind));

        OutlookSection broken = new();
        // A settings file that is present but unreadable leaves the section partial instead of
        // throwing.
        OutlookParser.Apply(broken, new ClassicOutlookFacts(), new NewOutlookFacts { UserSettingsJson = "{oops", SettingsFilePresent = true });
        Assert.Equal("partial", broken.Status);
    }

    [Fact]
    public void Pst_merge_joins_disk_and_profile_references()
    {
        DateTimeOffset when = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        // The lookup throws for anything outside \\fs. This proves a.pst, already found on disk,
        // and the C:\x.ost reference are never looked up.
        List<PstFile> files = PstParser.Merge(
            new[] { new PstProfileReference(@"c:\mail\A.PST", "Work"), new PstProfileReference(@"\\fs\mail\b.pst", "Work"), new PstProfileReference(@"C:\x.ost", "Work") },
            new[] { new PstDiskEntry(@"C:/Mail/a.pst", 10, when), new PstDiskEntry(@"C:\Users\ana\cache.ost", 5, when) },
            path => path.StartsWith(@"\\fs") ? null : throw new InvalidOperationException("found files are not looked up"));

        // c:\mail\A.PST matches C:/Mail/a.pst regardless of case and slash direction, and the disk
        // spelling is kept. A null lookup means the file is missing with no size. An .ost shows
        // only from disk.
        Assert.Equal(new[] { @"C:/Mail/a.pst|True|True|10", @"\\fs\mail\b.pst|False|True|", @"C:\Users\ana\cache.ost|True|False|5" },
            files.Select(f => $"{f.Path}|{f.Exists}|{f.InOutlookProfile}|{f.SizeBytes}"));
    }

    [Fact]
    public void Installed_apps_skip_what_windows_hides_and_keep_both_scopes()
    {
        UninstallRoot machine = InstalledAppMapper.UninstallRoots(true, "x64")[0];
        Dictionary<string, object> Row(params (string, object)[] values) => values.ToDictionary(v => v.Item1, v => v.Item2);

        // The next three rows are skipped because of their SystemComponent, ParentKeyName or
        // ReleaseType values.
        Assert.Null(InstalledAppMapper.FromRegistry("a", Row(("DisplayName", "A"), ("SystemComponent", 1)), machine));
        Assert.Null(InstalledAppMapper.FromRegistry("b", Row(("DisplayName", "B"), ("ParentKeyName", "Office")), machine));
        Assert.Null(InstalledAppMapper.FromRegistry("c", Row(("DisplayName", "C"), ("ReleaseType", "Security Update")), machine));
        InstalledApp app = InstalledAppMapper.FromRegistry("Editor",
            Row(("DisplayName", " Editor "), ("UninstallString", "MsiExec.exe /X{12345678-1234-1234-1234-123456789012}")), machine)!;
        // The name is trimmed, and the MSI product code is taken from the MsiExec uninstall
        // command.
        Assert.Equal(("Editor", "{12345678-1234-1234-1234-123456789012}", "Machine"), (app.DisplayName, app.MsiProductCode, app.Scope));

        const string manifest = "<Package><Properties><DisplayName>ms-resource:Name</DisplayName></Properties><Applications><Application><VisualElements DisplayName=\"Notes\"/></Application></Applications></Package>";
        StorePackageRaw Package(bool framework, string xml) => new("Notes", "Notes_1.0_x64__p", "Notes_p", "P", "1.0", "x64", framework, false, xml);
        // Framework packages and packages with AppListEntry none are dropped.
        Assert.Null(InstalledAppMapper.FromStorePackage(Package(true, manifest), null));
        Assert.Null(InstalledAppMapper.FromStorePackage(Package(false, manifest.Replace("DisplayName=\"Notes\"", "AppListEntry=\"none\"")), null));
        // An unresolved ms-resource name falls back to the application's VisualElements name.
        Assert.Equal("Notes", InstalledAppMapper.FromStorePackage(Package(false, manifest), null)!.DisplayName);
        // A resolver, when given, is asked with "@{full name?resource}" and its answer wins.
        Assert.Equal("Sticky", InstalledAppMapper.FromStorePackage(Package(false, manifest), id => id == "@{Notes_1.0_x64__p?ms-resource:Name}" ? "Sticky" : null)!.DisplayName);

        InstalledApp User(string name) => new() { DisplayName = name, AppType = "Win32", Scope = "User", Identifier = name };
        List<InstalledApp> final = InstalledAppMapper.Finalize(new[] { User("zoom"), app, User("zoom"), User("Alpha") }, ItemContext.Untrusted);
        // The duplicate zoom is kept once and the list comes out sorted by name. Only User-scope
        // apps take the context; the machine app has none.
        Assert.Equal(new[] { "Alpha|untrusted", "Editor|", "zoom|untrusted" }, final.Select(a => a.DisplayName + "|" + a.ContextValue));
    }

    [Fact]
    public void Mapped_drives_merge_by_letter()
    {
        // "z:\" normalizes to "Z:", and the two-letter "AB:" is dropped.
        List<MappedDrive> drives = MappedDriveMerger.Merge(
            new[] { new SessionDriveRaw(@"z:\", @"\\fs\z", true, null), new SessionDriveRaw("AB:", @"\\fs\ab", true, null) },
            new[] { new SavedDriveRaw("Z", @"\\old\z", "ana"), new SavedDriveRaw("H", @"\\fs\home", null) });

        // For a letter in both lists, the session path and state win and the entry counts as
        // saved. H sorts before Z.
        Assert.Equal(new[] { @"H:|\\fs\home|disconnected|True", @"Z:|\\fs\z|connected|True" },
            drives.Select(d => $"{d.Letter}|{d.RemotePath}|{d.State}|{d.Saved}"));
        // The user name still comes from the saved mapping.
        Assert.Equal("ana", drives[1].UserName);
    }

    /// <summary>
    /// A virtual adapter counts only with an address, a down Wi-Fi adapter counts, and notpresent
    /// never does. The Ethernet-0001 row stays out even with an address.
    /// </summary>
    [Theory]
    [InlineData("Loopback", "up", "lo", null, true, false)]
    [InlineData("Ethernet", "up", "Ethernet-0001", "Intel", true, false)]
    [InlineData("Ethernet", "up", "Ethernet", "WAN Miniport (IP)", true, false)]
    [InlineData("Ethernet", "up", "vEthernet", "Hyper-V Virtual Ethernet Adapter", false, false)]
    [InlineData("Ethernet", "up", "vEthernet", "Hyper-V Virtual Ethernet Adapter", true, true)]
    [InlineData("Wireless80211", "down", "Wi-Fi", "Intel Wi-Fi 6", false, true)]
    [InlineData("Ethernet", "notpresent", "Ethernet", "Intel", false, false)]
    public void Network_adapters_are_included_by_kind_status_and_address(string type, string status, string name, string? description, bool hasAddress, bool expected)
    {
        Assert.Equal(expected, NetworkPolicy.Include(type, status, name, description, hasAddress));
    }

    [Fact]
    public void Network_flags_a_withheld_wifi_name()
    {
        // An adapter that is up on Wi-Fi with no Ssid is what raises the flag.
        NetworkSection section = new() { Adapters = { new NetworkAdapterInfo { Kind = "Wi-Fi", Status = "up", IPv4 = { "10.0.0.2" } } } };
        NetworkPolicy.Evaluate(section);
        Assert.True(section.WifiNameWithheld);
        Assert.Equal(NetworkPolicy.WifiWithheldReason, section.Reason);
    }

    /// <summary>
    /// The UNC name makes a user-scope shared printer before the port is considered. An IP_ port
    /// gives its address without the trailing _1.
    /// </summary>
    [Theory]
    [InlineData(@"\\print01\Floor2", "IP_10.0.0.9", false, true, null, "Shared", "print01", ItemScope.User)]
    [InlineData("HP", "HP_port", true, false, null, "Shared", null, ItemScope.User)]
    [InlineData("HP", "HP_port", false, true, "hp.local", "TCP/IP", "hp.local", ItemScope.Machine)]
    [InlineData("HP", "IP_10.0.0.9_1", false, true, null, "TCP/IP", "10.0.0.9", ItemScope.Machine)]
    [InlineData("HP", "WSD-1234", false, true, null, "WSD", null, ItemScope.Machine)]
    [InlineData("Label", "USB001", false, true, null, "USB", null, ItemScope.Machine)]
    [InlineData("Microsoft Print to PDF", "PORTPROMPT:", false, true, null, "Virtual", null, ItemScope.Machine)]
    [InlineData("Old", "LPT1:", false, true, null, "Local", null, ItemScope.Machine)]
    public void Printer_connection_is_classified_from_name_then_port(string name, string port, bool network, bool local, string? tcpHost,
        string type, string? host, ItemScope scope)
    {
        Assert.Equal((type, host, scope), PrinterPortClassifier.Classify(name, port, network, local, tcpHost));
    }

    [Fact]
    public void Server_roles_fold_features_services_shares_and_vms()
    {
        List<ServerRoleInfo> roles = ServerRolesMapper.MapRoles(new[]
        {
            new ServerFeatureRaw(481, 0, "File and Storage Services"), new ServerFeatureRaw(482, 481, "Storage Services"),
            new ServerFeatureRaw(2, 0, "Web Server (IIS)"), new ServerFeatureRaw(3, 2, "Web Server"), new ServerFeatureRaw(184, 3, "FTP Server"),
            new ServerFeatureRaw(20, 0, "Hyper-V"), new ServerFeatureRaw(466, 0, ".NET Framework"),
        }, new Dictionary<string, ServiceStateRaw> { ["W3SVC"] = new("W3SVC", "Start Pending", "Automatic"), ["vmms"] = new("vmms", "Running", "Disabled") });
        // Only Hyper-V and IIS remain, and IIS lists FTP Server but not Web Server. Start Pending
        // reads as starting, and a Disabled start mode overrides Running.
        Assert.Equal(new[] { "Hyper-V||disabled", "Web Server (IIS)|FTP Server|starting" }, roles.Select(r => $"{r.Name}|{string.Join(",", r.Parts)}|{r.ServiceState}"));

        // ADMIN$ is left out and the rest are sorted by name.
        Assert.Equal(new[] { "Data", "SYSVOL" }, ServerRolesMapper.MapShares(new[]
        {
            new ShareRaw("SYSVOL", "C:\\SYSVOL", 0, ""), new ShareRaw("ADMIN$", "C:\\Windows", 2147483648, ""), new ShareRaw("Data", "D:\\Data", 0, " "),
        }).Select(x => x.Name));

        // The blank-named VM is dropped, and names match regardless of case. Parts join on the
        // "Microsoft:ab\" prefix, so "Microsoft:abc\1" is not taken. Disk paths are trimmed and
        // blanks dropped.
        VirtualMachineInfo vm = Assert.Single(ServerRolesMapper.JoinVirtualMachines(
            new[] { new VmRaw("ab", "", 3), new VmRaw(" ", "nobody", 2) },
            new[] { new VmSettingsRaw("AB", "Microsoft:Hyper-V:SubType:2", "9.0") },
            new[] { new VmMemoryRaw("Microsoft:abc\\1", 1, null), new VmMemoryRaw("Microsoft:ab\\1", 2048, true) },
            new[] { new VmProcessorRaw("Microsoft:ab\\2", 4) },
            new[] { new VmDiskRaw("Microsoft:ab\\3", new[] { " D:\\vm.vhdx ", "" }) }));
        Assert.Equal(("ab", "Off", 2, 2048L, 4, "D:\\vm.vhdx"), (vm.Name, vm.State, vm.Generation, vm.MemoryMb, vm.VirtualProcessors, vm.Disks.Single().Path));
    }

    [Fact]
    public void Folder_walk_sizes_and_searches_a_real_folder()
    {
        string root = Path.Combine(Path.GetTempPath(), "walk-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "Mail", "node_modules"));
        File.WriteAllBytes(Path.Combine(root, "a.txt"), new byte[100]);
        File.WriteAllBytes(Path.Combine(root, "Mail", "archive.pst"), new byte[50]);
        File.WriteAllBytes(Path.Combine(root, "Mail", "node_modules", "skip.pst"), new byte[5]);
        try
        {
            WalkBudget budget = new(TimeProvider.System, TimeSpan.FromMinutes(1));
            // 100 + 50 + 5 = 155 bytes in 3 files. node_modules counts toward size even though the
            // search below skips it.
            Assert.Equal(new FolderSizeResult(155, 3, 0, true, 0), FolderWalker.MeasureLocalSize(root, new DirectoryLister(), budget));

            // The folder predicate prunes node_modules, so skip.pst is never reached.
            FileSearchResult found = FolderWalker.FindFiles(root, new DirectoryLister(), budget, e => e.Name.EndsWith(".pst"), d => d.EndsWith("node_modules"));
            Assert.Equal(Path.Combine(root, "Mail", "archive.pst"), Assert.Single(found.Matches).FullPath);

            // A missing root counts as one inaccessible directory rather than throwing.
            Assert.Equal(1, FolderWalker.MeasureLocalSize(Path.Combine(root, "missing"), new DirectoryLister(), budget).InaccessibleDirectories);
            // A zero budget stops the walk and marks it incomplete.
            Assert.False(FolderWalker.MeasureLocalSize(root, new DirectoryLister(), new WalkBudget(TimeProvider.System, TimeSpan.Zero)).Complete);
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void Finalizer_stamps_contexts_badges_and_headlines()
    {
        Snapshot s = Sample.Snapshot(otherAccount: true);
        // Network is marked unavailable before finalizing, to check its headline becomes "Couldn't
        // be checked.".
        s.Network.MarkUnavailable("timed out");
        SnapshotFinalizer.Finalize(s);

        // Under another account, the user-scope drive is untrusted while the machine-scope printer
        // stays trusted.
        Assert.Equal((ItemContext.Untrusted, ItemContext.Trusted), (s.MappedDrives.Drives[0].Context, s.Printers.Printers[0].Context));
        Assert.Equal((ItemContext.Untrusted, ItemContext.Untrusted), (s.SignedInUser.Context, s.OneDrive.Context));
        Assert.Equal(new[] { "one_drive", "outlook_data_files", "browsers", "mapped_drives" },
            s.OrderedSections().Where(x => SnapshotFinalizer.ShowsOtherAccountBadge(x.Key, s)).Select(x => x.Key));
        Assert.Equal(new[]
        {
            "Contoso Book 14, Windows 11 Pro 24H2, 16 GB memory",
            "ana@contoso.com, Domain",
            "Domain, contoso.local",
            "1 app (1 desktop, 0 Store)",
            "1 account, 0 synced libraries, not backed up: Desktop",
            "1 mail account, 1 data file",
            "1 profile, 1 to export manually",
            "1 mapped drive",
            "1 printer, default Office",
            "Couldn't be checked.",
        }, s.OrderedSections().Select(x => x.Section.Summary));
    }
}
