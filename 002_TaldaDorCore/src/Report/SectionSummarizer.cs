using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

namespace TaldaDor.Core.Report;

/// <summary>The one-line headline of each section, and the judgements the renderers share.</summary>
public static class SectionSummarizer
{
    /// <summary>The two sync states whose wording tells the technician to export by hand.</summary>
    public static bool NeedsManualExport(BrowserProfile profile) =>
        profile.SyncState is BrowserProfileParser.LikelyOff or BrowserProfileParser.NotSignedIn;

    public static string Summarize(string key, Snapshot s)
    {
        // First throws for a key that OrderedSections doesn't list. An unavailable section returns
        // before its data is read.
        var section = s.OrderedSections().First(x => x.Key == key).Section;
        if (section.Status == "unavailable")
            return "Couldn't be checked.";
        switch (key)
        {
            case "this_pc":
                var pc = s.ThisPc;
                // Maker and model are space-joined, as are OS name and version, then the groups
                // are comma-joined. For example "A", "B", "C", "D" give "A B, C D" before memory.
                return Join(JoinWith(" ", pc.Manufacturer, pc.Model), JoinWith(" ", pc.OsName, pc.OsDisplayVersion),
                    pc.MemoryBytes is { } memory ? Format.MemoryGb(memory) + " memory" : null) ?? "No details read.";
            case "signed_in_user":
                var u = s.SignedInUser;
                return Join(u.UserPrincipalName ?? u.UserName, u.AccountType,
                    u.IsLocalAdmin == true ? "administrator" : null) ?? "Unknown user.";
            case "join_state":
                var j = s.JoinState;
                return Join(j.JoinType, j.DomainName ?? j.TenantDisplayName ?? j.WorkgroupName)!;
            case "installed_apps":
                var apps = s.InstalledApps;
                return $"{Format.Plural(apps.Apps.Count, "app")} ({apps.Win32Count} desktop, {apps.StoreCount} Store)";
            case "one_drive":
                var od = s.OneDrive;
                if (od.Accounts.Count == 0) return "OneDrive is not set up.";
                // Only known folders with a path count, so a folder with no path isn't reported as
                // not backed up.
                var notBackedUp = od.KnownFolders.Where(f => f.Path != null && !f.BackedUpToOneDrive).Select(f => f.Name).ToList();
                return Join(Format.Plural(od.Accounts.Count, "account"), Format.Plural(od.Libraries.Count, "synced library", "synced libraries"),
                    notBackedUp.Count == 0 ? null : "not backed up: " + Format.JoinAnd(notBackedUp))!;
            case "outlook_data_files":
                var o = s.OutlookDataFiles;
                return Join(Format.Plural(o.Accounts.Count, "mail account"), Format.Plural(o.Files.Count, "data file"))!;
            case "browsers":
                var b = s.Browsers;
                var manual = b.Profiles.Count(NeedsManualExport);
                return Join(Format.Plural(b.Profiles.Count, "profile"), manual == 0 ? null : manual + " to export manually")!;
            case "mapped_drives":
                return Format.Plural(s.MappedDrives.Drives.Count, "mapped drive");
            case "printers":
                var p = s.Printers.Printers;
                var def = p.FirstOrDefault(x => x.IsDefault);
                return Join(Format.Plural(p.Count, "printer"), def == null ? null : "default " + def.Name)!;
            case "network":
                var n = s.Network.Adapters;
                var wifi = n.FirstOrDefault(a => a.Kind == "Wi-Fi" && !string.IsNullOrWhiteSpace(a.Ssid));
                return Join(Format.Plural(n.Count, "adapter"), wifi == null ? null : "Wi-Fi " + wifi.Ssid)!;
            case "server_roles":
                var r = s.ServerRoles!;
                // Only non-system shares are counted.
                return Join(r.ServerType, Format.Plural(r.Roles.Count, "role"), Format.Plural(r.Shares.Count(x => !x.IsSystemShare), "share"),
                    Format.Plural(r.VirtualMachines.Count, "virtual machine"))!;
        }
        // A key with no case here gets an empty headline.
        return "";
    }

    /// <summary>The non-blank parts, comma-separated; null when every part is blank.</summary>
    private static string? Join(params string?[] parts) => JoinWith(", ", parts);

    /// <summary>
    /// Blank means null, empty or whitespace. For example ("a", " ", null, "b") gives "a, b", and
    /// all blank gives null for the caller's fallback.
    /// </summary>
    private static string? JoinWith(string separator, params string?[] parts)
    {
        var joined = string.Join(separator, parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        return joined.Length == 0 ? null : joined;
    }
}
