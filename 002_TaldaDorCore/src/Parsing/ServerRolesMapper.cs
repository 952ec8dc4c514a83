using System;
using System.Collections.Generic;
using System.Linq;
using TaldaDor.Core.Model;

namespace TaldaDor.Core.Parsing;

/// <summary>Folds the flat Get-WindowsFeature dump into role records, and turns CIM rows into report records.</summary>
public static class ServerRolesMapper
{
    public const string DomainController = "Domain controller";
    public const string MemberServer = "Member server";
    public const string StandaloneServer = "Standalone server";
    public const string Server = "Server";
    public const string HyperVNeedsAdminReason = "VM details need Run as administrator";

    const int WebServerIis = 2;
    const int FtpServer = 184;
    const int FileAndStorageServices = 481;

    // Installed for the OS itself, not a role a reader has heard of.
    static readonly HashSet<int> Plumbing = new() { 466, 417, 1003, 340, 338, 1043, 67, 69, 1046 };

    // What a machine has before anyone has asked it for anything.
    static readonly HashSet<int> DefaultFileServices = new() { 482, 6 };

    static readonly Dictionary<int, string> ServiceById = new()
    {
        [WebServerIis] = "W3SVC",
        [10] = "NTDS",
        [12] = "DHCPServer",
        [13] = "DNS",
        [14] = "IAS",
        [16] = "CertSvc",
        [FileAndStorageServices] = "LanmanServer",
    };

    static readonly Dictionary<string, string> ServiceByName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Hyper-V"] = "vmms",
        ["Windows Server Update Services"] = "WsusService",
        ["Windows Deployment Services"] = "WDSServer",
        ["Remote Desktop Services"] = "TermService",
        ["Remote Access"] = "RemoteAccess", // also Direct Access and VPN, both RRAS
        ["Active Directory Federation Services"] = "adfssrv",
        ["Print and Document Services"] = "Spooler",
        ["Failover Clustering"] = "ClusSvc",
        ["Fax Server"] = "Fax",
    };

    /// <summary>Service names a <see cref="ServerRoleInfo.Service"/> can carry.</summary>
    public static IReadOnlyCollection<string> KnownServices { get; } =
        ServiceById.Values.Concat(ServiceByName.Values).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    static readonly HashSet<string> SystemShares = new(StringComparer.OrdinalIgnoreCase)
    {
        "SYSVOL", "NETLOGON", "CertEnroll", "print$", "REMINST",
        "WsusContent", "UpdateServicesPackages", "WSUSTemp",
    };

    /// <summary>
    /// True for a server ProductType: "ServerNT", or "LanmanNT" on a domain controller. Anything else,
    /// including a ProductType we do not recognise, counts as a workstation.
    /// </summary>
    public static bool IsServer(string? productType) =>
        string.Equals(productType, "ServerNT", StringComparison.OrdinalIgnoreCase)
        || string.Equals(productType, "LanmanNT", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// DomainRole is null where PCAUDIT could not ask (old PowerShell), and a laptop or desktop has no role.
    /// Then fall back to ProductType, which is all PCAUDIT had.
    /// </summary>
    public static string ClassifyServer(string? productType, long? domainRole) => domainRole switch
    {
        4 or 5 => DomainController,
        3 => MemberServer,
        2 => StandaloneServer,
        _ => string.Equals(productType, "LanmanNT", StringComparison.OrdinalIgnoreCase) ? DomainController : Server,
    };

    /// <param name="services">
    /// Start type and state of each service, including ones the OS was told to install but not run. Null
    /// by default, which is the right answer for an old PCAUDIT log and for a machine whose services have
    /// not been queried: a role with no Service simply has no state to show.
    /// </param>
    public static List<ServerRoleInfo> MapRoles(
        IEnumerable<ServerFeatureRaw> features,
        IReadOnlyDictionary<string, ServiceStateRaw>? services = null)
    {
        // Rows with a blank name are dropped before the tree is built, so they can be neither
        // roles nor parts, and every later Trim has text to work on.
        var rows = features.Where(f => !string.IsNullOrWhiteSpace(f.Name)).ToList();
        // The lookup yields an empty sequence for an id with no children, so a leaf role gets an
        // empty Parts list rather than an error.
        ILookup<int, ServerFeatureRaw> children = rows.ToLookup(f => f.ParentId);
        var roles = new List<ServerRoleInfo>();
        // Only rows with ParentId 0 are roles; a feature whose parent id is missing from the dump
        // is never shown, either as a role or as a part.
        foreach (ServerFeatureRaw top in rows.Where(f => f.ParentId == 0 && !Plumbing.Contains(f.Id)))
        {
            // Other roles list only their direct children, while these two walk the whole subtree,
            // because the parts they list sit below the first level.
            List<ServerFeatureRaw> parts = top.Id switch
            {
                // Every descendant of File and Storage Services, bar the ones installed with the server.
                FileAndStorageServices => Descendants(children, top.Id)
                    .Where(f => !DefaultFileServices.Contains(f.Id)).ToList(),

                // Of the web server's parts, only the FTP server is listed.
                WebServerIis => Descendants(children, top.Id).Where(f => f.Id == FtpServer).ToList(),

                _ => children[top.Id].ToList(),
            };

            // Only the defaults installed: not a file server, so the role is left out.
            if (top.Id == FileAndStorageServices && parts.Count == 0)
            {
                // A role that is still in the dump can be left out here, so a caller cannot count
                // roles from the raw features.
                continue;
            }

            string name = top.Name.Trim();
            // The id is checked first, so a role in ServiceById keeps that service even if its
            // name is also in ServiceByName; the name lookup ignores case and matches the trimmed
            // name.
            string? service = ServiceById.TryGetValue(top.Id, out string? byId) ? byId
                : ServiceByName.TryGetValue(name, out string? byName) ? byName
                : null;
            roles.Add(new ServerRoleInfo
            {
                FeatureId = top.Id,
                Name = name,
                Parts = parts.Select(p => p.Name.Trim()).Distinct().ToList(),
                Service = service,
                ServiceState = service is null || services is null ? null : ServiceState(services.GetValueOrDefault(service)),
            });
        }

        // Sorting by name ignores case, so the order does not depend on the order of the dump.
        return roles.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>What a service is doing this moment, or that there is no such service here.</summary>
    public static string ServiceState(ServiceStateRaw? service) => service switch
    {
        null => "not found",
        { StartType: var startType } when string.Equals(startType, "Disabled", StringComparison.OrdinalIgnoreCase) => "disabled",
        { Status: var status } => status.Replace(" ", "").ToLowerInvariant() switch
        {
            "startpending" => "starting",
            "stoppending" => "stopping",
            "pausepending" => "pausing",
            "continuepending" => "resuming",
            var other => other,
        },
    };

    /// <summary>
    /// The breadth-first walk keeps a seen set holding the start id, so a cycle or repeated id in
    /// the parent links cannot loop or yield a row twice, and the start row itself is never
    /// yielded.
    /// </summary>
    static IEnumerable<ServerFeatureRaw> Descendants(ILookup<int, ServerFeatureRaw> children, int id)
    {
        var seen = new HashSet<int> { id };
        var queue = new Queue<int>(new[] { id });
        while (queue.Count > 0)
        {
            foreach (ServerFeatureRaw child in children[queue.Dequeue()])
            {
                if (seen.Add(child.Id))
                {
                    // Because this is a lazy iterator, the walk runs again each time the result is
                    // enumerated; MapRoles enumerates it once.
                    yield return child;
                    queue.Enqueue(child.Id);
                }
            }
        }
    }

    /// <summary>
    /// Disk shares only, ordinary ones before system ones: the named shares are what the machine is for.
    /// PCAUDIT listed net share's output raw, DOS column widths and all.
    /// </summary>
    public static List<FileShareInfo> MapShares(IEnumerable<ShareRaw> shares) =>
        shares
            .Where(x => x.Type == 0 && !string.IsNullOrWhiteSpace(x.Name))
            .Select(x => new FileShareInfo
            {
                Name = x.Name.Trim(),
                Path = Blank(x.Path),
                Description = Blank(x.Description),
                IsSystemShare = SystemShares.Contains(x.Name.Trim()),
            })
            .OrderBy(x => x.IsSystemShare)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// InstanceID is "Microsoft:&lt;VM Id&gt;\&lt;native id&gt;", which is the only key the setting, memory
    /// and processor rows and the disk-drive list all share: a VM with more than one virtual processor or
    /// hard drive has several of some of them.
    /// </summary>
    public static List<VirtualMachineInfo> JoinVirtualMachines(
        IEnumerable<VmRaw> vms,
        IEnumerable<VmSettingsRaw> settings,
        IEnumerable<VmMemoryRaw> memory,
        IEnumerable<VmProcessorRaw> processors,
        IEnumerable<VmDiskRaw> disks)
    {
        var settingsList = settings.ToList();
        var memoryList = memory.ToList();
        var processorsList = processors.ToList();
        var disksList = disks.ToList();
        var machines = new List<VirtualMachineInfo>();
        foreach (VmRaw vm in vms.Where(v => !string.IsNullOrWhiteSpace(v.Id)))
        {
            // The trailing backslash stops one VM id from matching another that starts with the
            // same text, so id "ab" does not claim rows of "abc".
            string prefix = $"Microsoft:{vm.Id}\\";
            bool owns(string? instanceId) =>
                instanceId is not null && instanceId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

            // Settings rows are matched on VmId, not on the InstanceID prefix; when several rows
            // match, only the first is used.
            VmSettingsRaw? setting = settingsList.FirstOrDefault(x => string.Equals(x.VmId, vm.Id, StringComparison.OrdinalIgnoreCase));
            // Memory and processor take the first row that belongs to the VM; any later rows for
            // that VM are ignored.
            VmMemoryRaw? mem = memoryList.FirstOrDefault(x => owns(x.InstanceId));
            VmProcessorRaw? cpu = processorsList.FirstOrDefault(x => owns(x.InstanceId));
            machines.Add(new VirtualMachineInfo
            {
                Name = Blank(vm.Name) ?? vm.Id,
                Id = vm.Id,
                State = VmState(vm.EnabledState),
                Generation = Generation(setting?.SubType),
                ConfigurationVersion = Blank(setting?.Version),
                MemoryMb = mem?.Megabytes,
                DynamicMemory = mem?.Dynamic,
                VirtualProcessors = cpu?.Count is { } count ? (int)count : null,
                Disks = disksList.Where(x => owns(x.InstanceId))
                    .SelectMany(x => x.Paths)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Select(p => new VirtualDiskInfo { Path = p.Trim() })
                    .ToList(),
            });
        }

        // Ties in name keep input order, because OrderBy is a stable sort.
        return machines.OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Any code not listed is still shown, as "state 7", rather than being hidden as unknown.
    /// </summary>
    public static string VmState(long? enabledState) => enabledState switch
    {
        2 => "Running",
        3 => "Off",
        9 or 32768 => "Paused",
        6 or 32769 => "Saved",
        10 or 32770 => "Starting",
        32773 => "Saving",
        32774 => "Stopping",
        null => "Unknown",
        var other => $"state {other}",
    };

    public static int? Generation(string? subType)
    {
        if (subType is null)
        {
            return null;
        }

        // The text after the last colon is parsed, so "x:y:2" gives 2; no colon, or text after it
        // that is not a number, gives null.
        int colon = subType.LastIndexOf(':');
        return colon >= 0 && int.TryParse(subType.AsSpan(colon + 1), out int number) ? number : null;
    }

    /// <summary>
    /// A value that is only whitespace becomes null, so the report never shows a blank string in
    /// place of a missing one.
    /// </summary>
    static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
