using Microsoft.Win32;
using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Tests here write shared registry keys and process-wide environment variables, so the assembly
/// turns off test parallelization.
/// </summary>
public class ScanTests
{
    private const string Printers = @"SYSTEM\CurrentControlSet\Control\Print\Printers\Office Printer";
    private const string ProductOptions = @"SYSTEM\CurrentControlSet\Control\ProductOptions";
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

    /// <summary>
    /// Records each report in the order Report is called, so the test can compare order and status
    /// after the scan returns.
    /// </summary>
    private sealed class Reports : IProgress<ProfileIdentity>
    {
        public List<ProfileIdentity> Items { get; } = new();
        public void Report(ProfileIdentity value) => Items.Add(value);
    }

    [Fact]
    public async Task Scan_reads_every_section_from_where_windows_keeps_it()
    {
        using Seeds seeds = new();
        seeds.Key(Registry.LocalMachine, ProductOptions, ("ProductType", "WinNT"));
        // The system profile is seeded beside the user profile; only the S-1-5-21 one is expected
        // among the signed-in user's profiles.
        seeds.Key(Registry.LocalMachine, ProfileList + @"\S-1-5-18", ("ProfileImagePath", @"C:\WINDOWS\system32\config\systemprofile"));
        seeds.Key(Registry.LocalMachine, ProfileList + @"\S-1-5-21-7-1002", ("ProfileImagePath", @"C:\Users\ben"));
        seeds.Key(Registry.LocalMachine, InstalledAppMapper.UninstallSubKey + @"\{11111111-2222-3333-4444-555555555555}",
            ("DisplayName", "Seeded Editor"), ("DisplayVersion", "4.2"));
        string oneDrive = Path.Combine(seeds.Folder, "OneDrive - Contoso");
        // 1234 ASCII characters written as UTF-8 without a BOM give the 1234 bytes asserted for
        // Documents.
        seeds.File("OneDrive - Contoso/Documents/plan.docx", new string('x', 1234));
        seeds.Key(Registry.CurrentUser, OneDriveParser.AccountsKey + @"\Business1", ("UserEmail", "ana@contoso.com"), ("UserFolder", oneDrive), ("DisplayName", "Contoso"));
        // Documents points inside the account's folder, which is why it is expected to count as
        // backed up to OneDrive.
        seeds.Key(Registry.CurrentUser, OneDriveParser.UserShellFoldersKey, ("Personal", Path.Combine(oneDrive, "Documents")));
        // The subkey name is the drive letter; the test expects it back as "Z:" with the state
        // "disconnected".
        seeds.Key(Registry.CurrentUser, @"Network\Z", ("RemotePath", @"\\fs01\projects"));
        // The printer's Port names the Standard TCP/IP port key seeded next, which supplies the
        // expected host.
        seeds.Key(Registry.LocalMachine, Printers, ("Port", "Office_TCP"), ("Printer Driver", "Contoso PCL"), ("Attributes", 0x40));
        seeds.Key(Registry.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\Office_TCP", ("HostName", "printer01.contoso.local"));
        // Chrome's user data is seeded under this folder, and the scan is expected to find it
        // there.
        seeds.Environment("XDG_DATA_HOME", Path.Combine(seeds.Folder, "local"));
        seeds.File("local/Google/Chrome/User Data/Local State", "{\"profile\":{\"info_cache\":{\"Default\":{\"name\":\"Work\",\"user_name\":\"ana@contoso.com\"}}}}");
        seeds.File("local/Google/Chrome/User Data/Default/Preferences", "{\"google\":{\"services\":{\"consented_to_sync\":true}}}");
        Reports progress = new();

        // The padded note is expected back trimmed to "Ana".
        Snapshot s = await SnapshotService.LoadAsync("  Ana  ", progress, CancellationToken.None);

        Assert.Equal("Ana", s.ClientNote);
        Assert.Contains(s.InstalledApps.Apps, a => a.DisplayName == "Seeded Editor" && a.DisplayVersion == "4.2");
        Assert.Equal("S-1-5-21-7-1002", Assert.Single(s.SignedInUser.Profiles).Sid, ignoreCase: true);
        Assert.Equal("ana@contoso.com", Assert.Single(s.OneDrive.Accounts).UserEmail);
        KnownFolderState documents = s.OneDrive.KnownFolders.Single(f => f.Name == "Documents");
        Assert.Equal((true, 1234L), (documents.BackedUpToOneDrive, documents.LocalBytes));
        MappedDrive drive = Assert.Single(s.MappedDrives.Drives);
        Assert.Equal(("Z:", @"\\fs01\projects", "disconnected"), (drive.Letter, drive.RemotePath, drive.State));
        PrinterInfo printer = Assert.Single(s.Printers.Printers);
        Assert.Equal(("TCP/IP", "printer01.contoso.local", "Contoso PCL"), (printer.PortKind, printer.Host, printer.Driver));
        BrowserProfile profile = Assert.Single(s.Browsers.Profiles);
        Assert.Equal(("Work", "ana@contoso.com", "likely_on"), (profile.Name, profile.AccountEmail, profile.SyncState));
        // A workstation product type leaves the server roles section null.
        Assert.Null(s.ServerRoles);
        // Progress gets one report per inventory section, in catalog order, with the same status
        // the snapshot ends with.
        Assert.Equal(SectionCatalog.InventoryItems.Select(i => i.Name), progress.Items.Select(i => i.Name));
        Assert.Equal(s.OrderedSections().Select(x => x.Section.Status), progress.Items.Select(i => i.Status));
        Assert.All(s.OrderedSections(), x => Assert.NotEqual("", x.Section.Summary));
    }

    [Fact]
    public async Task A_section_that_fails_to_read_ends_with_a_reason_and_the_scan_goes_on()
    {
        using Seeds seeds = new();
        // The string Attributes is what makes the printers section fail, while mapped drives still
        // collect.
        seeds.Key(Registry.LocalMachine, Printers, ("Port", "LPT1:"), ("Attributes", "not a number"));
        seeds.Key(Registry.CurrentUser, @"Network\Z", ("RemotePath", @"\\fs01\projects"));

        // An empty note gives a null ClientNote, and a null progress sink is accepted.
        Snapshot s = await SnapshotService.LoadAsync("", null, CancellationToken.None);

        Assert.Equal("unavailable", s.Printers.Status);
        Assert.StartsWith("couldn't be read: ", s.Printers.Reason);
        Assert.Equal("Couldn't be checked.", s.Printers.Summary);
        Assert.Equal("collected", s.MappedDrives.Status);
        Assert.Single(s.MappedDrives.Drives);
        Assert.Null(s.ClientNote);
    }

    [Fact]
    public async Task A_server_lists_its_roles_shares_and_virtual_machines()
    {
        using Seeds seeds = new();
        seeds.Key(Registry.LocalMachine, ProductOptions, ("ProductType", "ServerNT"));
        // 4096 characters make the 4096-byte disk size asserted for the VM.
        string disk = seeds.File("vm/app01.vhdx", new string('v', 4096));
        // The disk path is JSON-encoded before being spliced in, so its backslashes stay valid
        // inside the string literal.
        string description = seeds.File("server.json", $$"""
            {"DomainRole":3,"Domain":"contoso.local",
             "Features":[{"Id":481,"ParentId":0,"Name":"File and Storage Services"},{"Id":482,"ParentId":481,"Name":"Storage Services"},
                         {"Id":487,"ParentId":481,"Name":"File Server"},{"Id":20,"ParentId":0,"Name":"Hyper-V"}],
             "Services":[{"Name":"LanmanServer","Status":"Running","StartType":"Automatic"},{"Name":"vmms","Status":"Stopped","StartType":"Automatic"}],
             "Shares":[{"Name":"SYSVOL","Path":"C:\\Windows\\SYSVOL","Type":0,"Description":""},{"Name":"Data","Path":"D:\\Data","Type":0,"Description":"Team"}],
             "HyperVNeedsAdmin":false,
             "Vms":[{"Id":"vm-1","Name":"APP01","EnabledState":2}],
             "VmSettings":[{"VmId":"vm-1","SubType":"Microsoft:Hyper-V:SubType:2","Version":"9.0"}],
             "VmMemory":[{"InstanceId":"Microsoft:vm-1\\m","Megabytes":4096,"Dynamic":true}],
             "VmProcessors":[{"InstanceId":"Microsoft:vm-1\\p","Count":2}],
             "VmDisks":[{"InstanceId":"Microsoft:vm-1\\d","Paths":[{{System.Text.Json.JsonSerializer.Serialize(disk)}}]}]}
            """);
        // The stubs folder goes first on PATH so its programs are found ahead of any with the same
        // name.
        seeds.Environment("PATH", Seeds.Stubs() + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        seeds.Environment("TALDADOR_SERVER_DESCRIPTION", description);

        Snapshot s = await SnapshotService.LoadAsync("", null, CancellationToken.None);

        ServerRolesSection roles = s.ServerRoles!;
        Assert.Equal(("Member server", "contoso.local", "collected"), (roles.ServerType, roles.DomainName, roles.Status));
        // Roles keep the description's order; Hyper-V has no child feature listed, hence the empty
        // middle field.
        Assert.Equal(new[] { "File and Storage Services|File Server|running", "Hyper-V||stopped" },
            roles.Roles.Select(r => $"{r.Name}|{string.Join(",", r.Parts)}|{r.ServiceState}"));
        // Shares come back sorted by name, the reverse of how they were given.
        Assert.Equal(new[] { "Data|False", "SYSVOL|True" }, roles.Shares.Select(x => $"{x.Name}|{x.IsSystemShare}"));
        VirtualMachineInfo vm = Assert.Single(roles.VirtualMachines);
        Assert.Equal(("APP01", "Running", 2, 4096L, 4096L), (vm.Name, vm.State, vm.Generation, vm.MemoryMb, vm.Disks.Single().SizeBytes));
        // The server roles section is expected to come after every inventory section.
        Assert.Equal("server_roles", s.OrderedSections().Last().Key);
    }
}
