using TaldaDor.Core.Model;
using TaldaDor.Core.Report;

/// <summary>A snapshot with every section filled, as a scan on a domain PC would leave it.</summary>
internal static class Sample
{
    /// <summary>
    /// Only otherAccount changes the result: it swaps the interactive user and SID and makes the
    /// user context untrusted.
    /// </summary>
    public static Snapshot Snapshot(bool otherAccount = false)
    {
        // The client note carries <, > and & to exercise encoding. 17179869184 bytes is 16 ×
        // 1024³, shown as "16 GB". The Desktop folder with local bytes and no synced library reads
        // as not backed up.
        Snapshot s = new()
        {
            ComputerName = "PC-0042",
            AppVersion = "1.0.0.0",
            CollectedAtUtc = new DateTimeOffset(2026, 12, 1, 9, 30, 0, TimeSpan.Zero),
            ClientNote = "Ana <Ops> & co",
            RunContext = new RunContextInfo
            {
                ProcessUser = "CONTOSO\\ana",
                ProcessUserSid = "S-1-5-21-1",
                InteractiveUser = otherAccount ? "CONTOSO\\ben" : "CONTOSO\\ana",
                InteractiveUserSid = otherAccount ? "S-1-5-21-2" : "S-1-5-21-1",
                UserContext = otherAccount ? ItemContext.Untrusted : ItemContext.Trusted
            },
            ThisPc = { ComputerName = "PC-0042", Manufacturer = "Contoso", Model = "Book 14", OsName = "Windows 11 Pro", OsDisplayVersion = "24H2", OsBuild = "26100", MemoryBytes = 17179869184 },
            SignedInUser = { UserName = "CONTOSO\\ana", UserPrincipalName = "ana@contoso.com", AccountType = "Domain", IsLocalAdmin = false },
            JoinState = { JoinType = "Domain", DomainName = "contoso.local" },
            InstalledApps = { Apps = { new InstalledApp { DisplayName = "Editor", DisplayVersion = "2.1", AppType = "Win32", Scope = "Machine" } }, Win32Count = 1 },
            OneDrive =
            {
                Accounts = { new OneDriveAccount { Key = "Business1", AccountType = "Business", UserEmail = "ana@contoso.com", TenantName = "Contoso" } },
                KnownFolders = { new KnownFolderState { Name = "Desktop", Path = @"C:\Users\ana\Desktop", LocalBytes = 2048, LocalFileCount = 2 } }
            },
            OutlookDataFiles =
            {
                Accounts = { new OutlookAccount { Client = "classic", Kind = "IMAP", EmailAddress = "ana@mail.example", ProfileName = "Outlook", Server = "imap.mail.example" } },
                Files = { new PstFile { Path = @"C:\Mail\old.pst", Exists = false, InOutlookProfile = true } }
            },
            Browsers = { Profiles = { new BrowserProfile { Browser = "Chrome", Directory = "Default", Name = "Work", SignedIn = true, AccountEmail = "ana@contoso.com", SyncState = "likely_off" } } },
            MappedDrives = { Drives = { new MappedDrive { Letter = "S:", RemotePath = @"\\fs01\shared", State = "disconnected", Saved = true, Scope = ItemScope.User } } },
            Printers = { Printers = { new PrinterInfo { Name = "Office", PortKind = "TCP/IP", Host = "10.1.2.3", IsDefault = true, Scope = ItemScope.Machine } } },
            Network = { Adapters = { new NetworkAdapterInfo { Name = "Wi-Fi", Kind = "Wi-Fi", Status = "up", Ssid = "ContosoGuest", IPv4 = { "192.168.1.20" }, DhcpEnabled = true } } }
        };
        // Marked partial before finalizing, so the mapped-drive reason is in place when headlines
        // are written.
        s.MappedDrives.MarkPartial("elevated session: saved mappings only");
        // Finalize runs last so contexts and headlines cover every filled section. Tests may
        // finalize again after further changes.
        SnapshotFinalizer.Finalize(s);
        return s;
    }
}
