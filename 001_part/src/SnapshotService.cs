using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;
using TaldaDor.Core.Report;

/// <summary>Loads and refreshes the PC snapshot shown by the main window.</summary>
internal static partial class SnapshotService
{
    /// <summary>Per-section collection timeout.</summary>
    public static readonly TimeSpan SnapshotTimeout = TimeSpan.FromSeconds(45);

    /// <summary>Reads this PC into a new snapshot; <paramref name="source"/> is the name the user typed.</summary>
    public static async Task<Snapshot> LoadAsync(string source, IProgress<ProfileIdentity>? progress, CancellationToken ct)
    {
        Snapshot snapshot = new()
        {
            ClientNote = string.IsNullOrWhiteSpace(source) ? null : source.Trim(),
            ComputerName = Environment.MachineName,
            AppVersion = typeof(SnapshotService).Assembly.GetName().Version?.ToString() ?? ""
        };
        await ReadAsync(snapshot, progress, ct);
        return snapshot;
    }

    /// <summary>Re-reads every section into the same snapshot.</summary>
    public static Task RefreshAsync(Snapshot snapshot) => ReadAsync(snapshot, null, CancellationToken.None);

    private static async Task ReadAsync(Snapshot s, IProgress<ProfileIdentity>? progress, CancellationToken ct)
    {
        s.CollectedAtUtc = DateTimeOffset.UtcNow;
        s.RunContext = await Task.Run(RunContextCollector.Read, ct);
        s.ThisPc = await SectionAsync("this_pc", ThisPcCollector.Collect);
        s.SignedInUser = await SectionAsync("signed_in_user", SignedInUserCollector.Collect);
        s.JoinState = await SectionAsync("join_state", JoinStateCollector.Collect);
        s.InstalledApps = await SectionAsync("installed_apps", InstalledAppsCollector.Collect);
        s.OneDrive = await SectionAsync("one_drive", OneDriveCollector.Collect);
        s.OutlookDataFiles = await SectionAsync("outlook_data_files", OutlookCollector.Collect);
        s.Browsers = await SectionAsync("browsers", BrowsersCollector.Collect);
        s.MappedDrives = await SectionAsync("mapped_drives", MappedDrivesCollector.Collect);
        s.Printers = await SectionAsync("printers", PrintersCollector.Collect);
        s.Network = await SectionAsync("network", NetworkCollector.Collect);
        string? productType = ThisPcCollector.ProductType();
        s.ServerRoles = ServerRolesMapper.IsServer(productType)
            ? await SectionAsync("server_roles", _ => ServerRolesCollector.Collect(productType))
            : null;
        SnapshotFinalizer.Finalize(s);

        // One section on a worker thread: a timeout or a failure leaves it unavailable with the
        // reason, and the scan goes on.
        async Task<T> SectionAsync<T>(string key, Func<Snapshot, T> collect) where T : SectionBase, new()
        {
            Task<T> work = Task.Run(() => collect(s));
            T section;
            if (await Task.WhenAny(work, Task.Delay(SnapshotTimeout, ct)) != work)
            {
                ct.ThrowIfCancellationRequested();
                section = new T();
                section.MarkUnavailable($"took longer than {SnapshotTimeout.TotalSeconds:0} seconds");
            }
            else
            {
                try
                {
                    section = await work;
                }
                catch (Exception ex)
                {
                    section = new T();
                    section.MarkUnavailable("couldn't be read: " + ex.Message);
                }
            }
            progress?.Report(new ProfileIdentity(key, section.Status));
            return section;
        }
    }
}
