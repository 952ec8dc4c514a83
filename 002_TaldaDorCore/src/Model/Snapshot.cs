/*
 * Defines the report document as plain serializable classes. A Snapshot root holds run metadata
 * plus one object per report section, and every section derives from SectionBase, so each carries
 * a collection status, a reason and a summary. Per-item records such as mapped drives and printers
 * inherit a machine-or-user scope and a trust context from ScopedItem. Collectors fill the
 * properties and call MarkPartial or MarkUnavailable when a section falls short. Renderers walk
 * OrderedSections to get the sections in a fixed order.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TaldaDor.Core.Envelope;

namespace TaldaDor.Core.Model;

/// <summary>A scoped item: things that exist once for the whole PC versus once per Windows user.</summary>
public abstract class ScopedItem
{
    /// <summary>
    /// There is no initializer, so Scope starts as ItemScope.Machine, the enum's zero value; a
    /// per-user item must set User explicitly.
    /// </summary>
    public ItemScope Scope { get; set; }
    /// <summary>
    /// Unknown is also the enum's zero value, so this initializer matches what the language would
    /// give anyway.
    /// </summary>
    public ItemContext Context { get; set; } = ItemContext.Unknown;
}

/// <summary>A report section and how completely it was collected.</summary>
public abstract class SectionBase
{
    /// <summary>
    /// Status is one of the literal strings "collected", "partial" or "unavailable". Both methods
    /// below compare and assign them with exact, case-sensitive string equality.
    /// </summary>
    public string Status { get; set; } = "collected";
    public string? Reason { get; set; }
    public string Summary { get; set; } = "";

    /// <summary>
    /// MarkPartial only downgrades "collected" to "partial" and leaves "unavailable" untouched.
    /// Reasons pile up, joined by "; ": MarkPartial("a") then MarkPartial("b") on a fresh section
    /// gives Status "partial" and Reason "a; b".
    /// </summary>
    public void MarkPartial(string reason)
    {
        if (Status == "collected")
        {
            Status = "partial";
        }

        // Calling MarkUnavailable("x") and then MarkPartial("y") keeps Status "unavailable" but
        // makes Reason "x; y".
        Reason = Reason is null ? reason : Reason + "; " + reason;
    }

    /// <summary>
    /// Unlike MarkPartial, this replaces Reason outright, so any partial reasons recorded earlier
    /// are lost.
    /// </summary>
    public void MarkUnavailable(string reason)
    {
        Status = "unavailable";
        Reason = reason;
    }
}

public sealed class RunContextInfo
{
    public string? ProcessUser { get; set; }
    public string? ProcessUserSid { get; set; }
    public string? InteractiveUser { get; set; }
    public string? InteractiveUserSid { get; set; }
    public int? SessionId { get; set; }
    public bool IsElevated { get; set; }
    public bool IsSystem { get; set; }
    public bool IsLocalAdmin { get; set; }

    /// <summary>Whether peeking at the other user's evidence is representative of that person.</summary>
    public ItemContext UserContext { get; set; } = ItemContext.Unknown;

    /// <summary>
    /// OtherAccount is true only for Untrusted. Unknown gives false, so this is not the same as
    /// "not Trusted".
    /// </summary>
    public bool OtherAccount => UserContext == ItemContext.Untrusted;

    /// <summary>Elevated in the user's own Windows token: the session behind the UAC prompt, or a
    /// profile in the elevated data area. Possibly impersonating that user; distinct from <see cref="IsSystem"/>.</summary>
    public bool SameUserElevated => IsElevated && !IsSystem && UserContext == ItemContext.Trusted;
}

/// <summary>The whole report document. The serializer <em>is</em> the schema.</summary>
public sealed class Snapshot
{
    /// <summary>
    /// Read only as the default for SchemaVersion below; a loaded document keeps whatever value it
    /// carried.
    /// </summary>
    public const string CurrentSchemaVersion = "1";

    /// <summary>
    /// Nullable with no initializer, so a freshly built Snapshot has no envelope until one is
    /// assigned.
    /// </summary>
    public ReportEnvelope? Envelope { get; set; }
    public string SchemaVersion { get; set; } = CurrentSchemaVersion;
    public string AppVersion { get; set; } = "";
    /// <summary>
    /// Left at default(DateTimeOffset) unless the collector sets it.
    /// </summary>
    public System.DateTimeOffset CollectedAtUtc { get; set; }
    public string ComputerName { get; set; } = "";
    /// <summary>
    /// RunContext and every section from ThisPc through Network start as empty objects, so readers
    /// can use them without null checks. ServerRoles is the only section that can be null.
    /// </summary>
    public RunContextInfo RunContext { get; set; } = new();
    public string? ClientNote { get; set; }

    /// <summary>
    /// A newly created section reports Status "collected" before anything has been gathered, so
    /// collectors must mark failures themselves.
    /// </summary>
    public ThisPcSection ThisPc { get; set; } = new();
    public SignedInUserSection SignedInUser { get; set; } = new();
    public JoinStateSection JoinState { get; set; } = new();
    public InstalledAppsSection InstalledApps { get; set; } = new();
    public OneDriveSection OneDrive { get; set; } = new();
    public OutlookSection OutlookDataFiles { get; set; } = new();
    public BrowsersSection Browsers { get; set; } = new();
    public MappedDrivesSection MappedDrives { get; set; } = new();
    public PrintersSection Printers { get; set; } = new();
    public NetworkSection Network { get; set; } = new();

    /// <summary>Servers only; null on clients.</summary>
    public ServerRolesSection? ServerRoles { get; set; }

    /// <summary>Sections in tab order, for rendering and for the comparison view.</summary>
    public IEnumerable<(string Key, string Title, SectionBase Section)> OrderedSections()
    {
        // OrderedSections is an iterator, so the properties are read when the caller enumerates,
        // not when it calls. The snake_case keys are fixed strings, separate from the property
        // names.
        yield return ("this_pc", "This PC", ThisPc);
        yield return ("signed_in_user", "Signed-in user", SignedInUser);
        yield return ("join_state", "Work or school connection", JoinState);
        yield return ("installed_apps", "Installed apps", InstalledApps);
        yield return ("one_drive", "OneDrive", OneDrive);
        yield return ("outlook_data_files", "Outlook", OutlookDataFiles);
        yield return ("browsers", "Browser profiles", Browsers);
        yield return ("mapped_drives", "Mapped drives", MappedDrives);
        yield return ("printers", "Printers", Printers);
        yield return ("network", "Network", Network);
        // Yields ten entries, or eleven with server roles added last when that section has been
        // set.
        if (ServerRoles is not null)
        {
            yield return ("server_roles", "Server roles", ServerRoles);
        }
    }
}

public sealed class ThisPcSection : SectionBase
{
    /// <summary>
    /// This is a separate value from Snapshot.ComputerName; nothing here keeps the two in step.
    /// </summary>
    public string? ComputerName { get; set; }
    public string? DnsHostName { get; set; }
    public string? Manufacturer { get; set; }
    public string? Model { get; set; }
    public string? SerialNumber { get; set; }
    public string? BiosVersion { get; set; }
    public string? Processor { get; set; }
    public int? ProcessorCores { get; set; }
    public int? LogicalProcessors { get; set; }
    /// <summary>
    /// Memory, disk and volume sizes are held in bytes as long, which fits multi-terabyte values.
    /// </summary>
    public long? MemoryBytes { get; set; }
    /// <summary>
    /// All list properties in these models start empty, never null, so code can add to them
    /// directly.
    /// </summary>
    public List<string> Graphics { get; set; } = new();
    public List<DiskInfo> Disks { get; set; } = new();
    public List<VolumeInfo> Volumes { get; set; } = new();
    public string? OsName { get; set; }
    public string? OsDisplayVersion { get; set; }
    public string? OsBuild { get; set; }
    public string? OsArchitecture { get; set; }
    public System.DateTimeOffset? OsInstallDate { get; set; }
    public System.DateTimeOffset? LastBoot { get; set; }
}

public sealed class DiskInfo
{
    public string? Model { get; set; }
    public long? SizeBytes { get; set; }
    /// <summary>
    /// MediaType falls back to the string "Unknown" rather than null, unlike the nullable fields
    /// around it.
    /// </summary>
    public string MediaType { get; set; } = "Unknown";
    public string? BusType { get; set; }
}

public sealed class VolumeInfo
{
    public string? Letter { get; set; }
    public string? Label { get; set; }
    public string? FileSystem { get; set; }
    public long? SizeBytes { get; set; }
    public long? FreeBytes { get; set; }
}

public sealed class SignedInUserSection : SectionBase
{
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public string? UserPrincipalName { get; set; }
    public string? Sid { get; set; }
    public string? AccountType { get; set; }
    public bool? IsLocalAdmin { get; set; }
    /// <summary>
    /// This section has its own Context rather than deriving from ScopedItem; it also defaults to
    /// Unknown.
    /// </summary>
    public ItemContext Context { get; set; } = ItemContext.Unknown;
    public List<UserProfileInfo> Profiles { get; set; } = new();
}

public sealed class UserProfileInfo
{
    public string? Sid { get; set; }
    public string? AccountName { get; set; }
    public string? Path { get; set; }
    public System.DateTimeOffset? LastUsed { get; set; }
    public bool Loaded { get; set; }
    public bool IsCurrentUser { get; set; }
}

public sealed class JoinStateSection : SectionBase
{
    /// <summary>
    /// JoinType is a free string defaulting to "Unknown"; the trailing comment lists the values the
    /// code uses.
    /// </summary>
    public string JoinType { get; set; } = "Unknown";  // AzureAdJoined | DomainJoined | Workgroup | Unknown
    public string? DomainName { get; set; }
    public string? WorkgroupName { get; set; }
    public string? TenantId { get; set; }
    public string? TenantDisplayName { get; set; }
    public string? EntraUserEmail { get; set; }
    public string? EntraJoinKind { get; set; }
}

public sealed class InstalledAppsSection : SectionBase
{
    public List<InstalledApp> Apps { get; set; } = new();
    /// <summary>
    /// These counts are stored alongside Apps, not computed from it, so whoever fills Apps must set
    /// them too.
    /// </summary>
    public int Win32Count { get; set; }
    public int StoreCount { get; set; }
}

public sealed class OneDriveSection : SectionBase
{
    public ItemContext Context { get; set; } = ItemContext.Unknown;
    public List<OneDriveAccount> Accounts { get; set; } = new();
    public List<SyncedLibrary> Libraries { get; set; } = new();
    public List<KnownFolderState> KnownFolders { get; set; } = new();
}

public sealed class OneDriveAccount
{
    /// <summary>
    /// Key and AccountType default to empty strings, not null.
    /// </summary>
    public string Key { get; set; } = "";
    public string AccountType { get; set; } = "";
    public string? UserEmail { get; set; }
    public string? DisplayName { get; set; }
    public string? TenantName { get; set; }
    public string? TenantId { get; set; }
    public string? UserFolder { get; set; }
}

public sealed class SyncedLibrary
{
    /// <summary>
    /// LibraryType is a plain string; the trailing comment gives its two values.
    /// </summary>
    public string LibraryType { get; set; } = "";  // Library | Team
    public string? Name { get; set; }
    public string? MountPoint { get; set; }
    public string? Url { get; set; }
    public string? ProviderId { get; set; }
}

public sealed class KnownFolderState
{
    public string Name { get; set; } = "";
    public string? Path { get; set; }
    public bool BackedUpToOneDrive { get; set; }
    public string? OneDriveAccount { get; set; }
    public long? LocalBytes { get; set; }
    /// <summary>
    /// SizeComplete starts true, so a collector must clear it when a folder's size could not be
    /// fully summed.
    /// </summary>
    public bool SizeComplete { get; set; } = true;
    /// <summary>
    /// File counts are non-nullable and start at zero, so zero means either none found or nothing
    /// counted.
    /// </summary>
    public long LocalFileCount { get; set; }
    public long CloudOnlyFileCount { get; set; }
}

/// <summary>An installed application. JSON members carry PascalCase names by design – inventory v1.</summary>
public sealed class InstalledApp
{
    /// <summary>
    /// These constants are the strings expected in AppType and Scope below. Note that Scope here is
    /// a string, unlike the ItemScope enum on ScopedItem.
    /// </summary>
    public static class AppTypes
    {
        public const string Win32 = "Win32";
        public const string Store = "Store";
    }

    public static class Scopes
    {
        public const string Machine = "Machine";
        public const string MachineX86 = "Machine(x86)";
        public const string User = "User";
    }

    /// <summary>
    /// JsonPropertyName pins every member to its exact PascalCase name whatever naming policy the
    /// serializer uses.
    /// </summary>
    [JsonPropertyName("DisplayName")] public string? DisplayName { get; set; }
    [JsonPropertyName("DisplayVersion")] public string? DisplayVersion { get; set; }
    [JsonPropertyName("Publisher")] public string? Publisher { get; set; }
    [JsonPropertyName("InstallDate")] public string? InstallDate { get; set; }
    [JsonPropertyName("AppType")] public string? AppType { get; set; }
    [JsonPropertyName("Scope")] public string? Scope { get; set; }
    [JsonPropertyName("Architecture")] public string? Architecture { get; set; }
    [JsonPropertyName("UninstallString")] public string? UninstallString { get; set; }
    [JsonPropertyName("QuietUninstallString")] public string? QuietUninstallString { get; set; }
    [JsonPropertyName("MsiProductCode")] public string? MsiProductCode { get; set; }
    [JsonPropertyName("PackageFullName")] public string? PackageFullName { get; set; }
    [JsonPropertyName("PackageFamilyName")] public string? PackageFamilyName { get; set; }
    [JsonPropertyName("HasAppListEntry")] public bool? HasAppListEntry { get; set; }
    [JsonPropertyName("Identifier")] public string? Identifier { get; set; }
    [JsonPropertyName("Source")] public string? Source { get; set; }
    /// <summary>
    /// The property is ContextValue in code but serializes as lowercase "context", and it is a
    /// string rather than an ItemContext value.
    /// </summary>
    [JsonPropertyName("context")] public string? ContextValue { get; set; }
}

/// <summary>Whether an item exists once for the whole PC or once per Windows user.</summary>
public enum ItemScope { Machine, User }

/// <summary>Whether an item was read as the person it describes (trusted) or from another account.</summary>
public enum ItemContext { Unknown, Trusted, Untrusted }

public sealed class OutlookSection : SectionBase
{
    /// <summary>
    /// Classic and New are both created up front, so their flags read false until set.
    /// </summary>
    public OutlookClientInfo Classic { get; set; } = new();
    public OutlookClientInfo New { get; set; } = new();
    public bool Configured { get; set; }
    /// <summary>
    /// Null here means neither client was chosen as the default.
    /// </summary>
    public string? DefaultClient { get; set; }  // classic | new | null
    public List<OutlookAccount> Accounts { get; set; } = new();
    public List<PstFile> Files { get; set; } = new();
}

public sealed class OutlookClientInfo
{
    public bool Installed { get; set; }
    public bool Configured { get; set; }
    public string? Version { get; set; }
    public int AccountCount { get; set; }
    public string? DefaultProfile { get; set; }
}

public sealed class OutlookAccount
{
    /// <summary>
    /// Client is "classic" or "new", matching the values DefaultClient uses.
    /// </summary>
    public string Client { get; set; } = "";  // classic | new
    public string Kind { get; set; } = "Unknown";
    public string? EmailAddress { get; set; }
    public string? DisplayName { get; set; }
    public string? ProfileName { get; set; }
    public string? Server { get; set; }
    public bool IsPrimary { get; set; }
}

public sealed class PstFile
{
    public string Path { get; set; } = "";
    public long? SizeBytes { get; set; }
    public System.DateTimeOffset? LastModified { get; set; }
    /// <summary>
    /// Exists, FoundOnDisk and InOutlookProfile are independent flags, so a file can be listed in a
    /// profile yet absent on disk.
    /// </summary>
    public bool Exists { get; set; }
    public bool FoundOnDisk { get; set; }
    public bool InOutlookProfile { get; set; }
    public string? ProfileName { get; set; }
}

public sealed class BrowsersSection : SectionBase
{
    public List<BrowserUserData> UserDataFolders { get; set; } = new();
    public List<BrowserProfile> Profiles { get; set; } = new();
}

public sealed class BrowserUserData
{
    public string Browser { get; set; } = "";
    public bool Found { get; set; }
}

public sealed class BrowserProfile
{
    public string Browser { get; set; } = "";
    public string Directory { get; set; } = "";
    public string? Name { get; set; }
    public bool SignedIn { get; set; }
    public string? AccountEmail { get; set; }
    public string? AccountName { get; set; }
    /// <summary>
    /// SyncState defaults to lowercase "unknown"; SyncEvidence holds the strings that support
    /// whatever state is set.
    /// </summary>
    public string SyncState { get; set; } = "unknown";
    public List<string> SyncEvidence { get; set; } = new();
    /// <summary>
    /// Nullable booleans keep "not determined" (null) apart from an explicit false.
    /// </summary>
    public bool? SyncPasswords { get; set; }
    public bool? SyncBookmarks { get; set; }
    public bool HasBookmarksFile { get; set; }
}

public sealed class MappedDrivesSection : SectionBase
{
    public List<MappedDrive> Drives { get; set; } = new();
}

public sealed class MappedDrive : ScopedItem
{
    /// <summary>
    /// Letter defaults to an empty string; MappedDrive also inherits Scope and Context from
    /// ScopedItem.
    /// </summary>
    public string Letter { get; set; } = "";
    public string? RemotePath { get; set; }
    /// <summary>
    /// State is a string; the trailing comment lists its three values.
    /// </summary>
    public string State { get; set; } = "";  // connected | unavailable | disconnected
    public bool InSession { get; set; }
    public bool Saved { get; set; }
    public string? UserName { get; set; }
}

public sealed class PrintersSection : SectionBase
{
    public List<PrinterInfo> Printers { get; set; } = new();
}

public sealed class PrinterInfo : ScopedItem
{
    public string Name { get; set; } = "";
    public string? Driver { get; set; }
    public string? PortName { get; set; }
    /// <summary>The connection type <c>PrinterPortClassifier.Classify</c> gives.</summary>
    public string PortKind { get; set; } = "Other";
    public string? Host { get; set; }
    /// <summary>
    /// IsDefault and IsShared are plain booleans defaulting to false.
    /// </summary>
    public bool IsDefault { get; set; }
    public bool IsShared { get; set; }
    public string? ShareName { get; set; }
}

public sealed class NetworkSection : SectionBase
{
    public List<NetworkAdapterInfo> Adapters { get; set; } = new();
    /// <summary>
    /// This flag sits on the section, separate from each adapter's Ssid, which stays null when a
    /// name is withheld.
    /// </summary>
    public bool WifiNameWithheld { get; set; }
}

public sealed class NetworkAdapterInfo
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    /// <summary>
    /// Kind falls back to "Other", the same default PrinterInfo.PortKind uses.
    /// </summary>
    public string Kind { get; set; } = "Other";
    public string Status { get; set; } = "";
    public string? MacAddress { get; set; }
    /// <summary>
    /// Link speed is in megabits per second, unlike the byte counts used elsewhere.
    /// </summary>
    public long? SpeedMbps { get; set; }
    public string? Ssid { get; set; }
    public bool? DhcpEnabled { get; set; }
    public List<string> IPv4 { get; set; } = new();
    public List<string> IPv6 { get; set; } = new();
    public List<string> Gateways { get; set; } = new();
    public List<string> DnsServers { get; set; } = new();
}

public sealed class ServerRolesSection : SectionBase
{
    /// <summary>
    /// ServerType starts empty.
    /// </summary>
    public string ServerType { get; set; } = "";
    public string? DomainName { get; set; }
    public List<ServerRoleInfo> Roles { get; set; } = new();
    public List<FileShareInfo> Shares { get; set; } = new();
    public List<VirtualMachineInfo> VirtualMachines { get; set; } = new();
}

public sealed class ServerRoleInfo
{
    /// <summary>
    /// FeatureId is an integer identifier, kept beside the trimmed display name.
    /// </summary>
    public int FeatureId { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Parts holds the names of the sub-features listed under the role.
    /// </summary>
    public List<string> Parts { get; set; } = new();
    public string? Service { get; set; }
    public string? ServiceState { get; set; }
}

public sealed class FileShareInfo
{
    public string Name { get; set; } = "";
    public string? Path { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// IsSystemShare marks shares that belong to the system rather than ones an administrator
    /// created.
    /// </summary>
    public bool IsSystemShare { get; set; }
}

public sealed class VirtualMachineInfo
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Id is the machine identifier, kept even when Name falls back to it.
    /// </summary>
    public string Id { get; set; } = "";
    public string State { get; set; } = "";
    public int? Generation { get; set; }
    public string? ConfigurationVersion { get; set; }
    /// <summary>
    /// VM memory is in megabytes, not bytes like the disk sizes.
    /// </summary>
    public long? MemoryMb { get; set; }
    public bool? DynamicMemory { get; set; }
    public int? VirtualProcessors { get; set; }
    public List<VirtualDiskInfo> Disks { get; set; } = new();
}

public sealed class VirtualDiskInfo
{
    public string Path { get; set; } = "";
    /// <summary>
    /// SizeBytes is nullable and can stay null while Path is always set.
    /// </summary>
    public long? SizeBytes { get; set; }
}
