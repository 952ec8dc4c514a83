/*
 * Builds the evidence lines behind one checkup section, chosen by its key. For finds the section
 * among the snapshot's ordered sections to pick up any reason it was not collected. It then
 * formats the matching part of the snapshot, one case per key. Two small helpers shape most lines:
 * Add skips a label whose value is blank, and Join drops blank parts before joining. Whatever the
 * key, the caller gets at least one line back.
 */
using System.Collections.Generic;
using System.Linq;
using TaldaDor.Core.Model;

namespace TaldaDor.Core.Report;

/// <summary>
/// What each checkup section actually recorded, as a list of lines. The
/// headline on a page is a judgement; this is the evidence underneath it,
/// so someone who disagrees with the judgement has something to argue with.
/// </summary>
public static class SectionDetails
{
    /// <summary>
    /// The key must match one of the keys from OrderedSections, or First throws
    /// InvalidOperationException before any line is built.
    /// </summary>
    public static IReadOnlyList<string> For(string key, Snapshot s)
    {
        var lines = new List<string>();

        // A section that was not collected says why, rather than letting
        // the headline stand unexplained.
        var section = s.OrderedSections().First(x => x.Item1 == key).Item3;
        // The note is added before the switch, so it heads the list above whatever partial
        // evidence the section still holds.
        if (section.Status != "collected" && section.Reason != null)
            lines.Add("Note: " + section.Reason);

        // A key that OrderedSections knows but no case handles yields only the note, or "Nothing
        // found.".
        switch (key)
        {
            case "this_pc":
                var pc = s.ThisPc;
                Add(lines, "Computer name", pc.ComputerName);
                Add(lines, "Make and model", Join(pc.Manufacturer, pc.Model));
                Add(lines, "Serial number", pc.SerialNumber);
                // Join drops a missing build, so name "Windows 11" and build "22631" give "Windows
                // 11 (build 22631)", while a null build leaves just the name.
                Add(lines, "Windows", Join(pc.OsName, pc.OsDisplayVersion, pc.OsBuild == null ? null : "(build " + pc.OsBuild + ")"));
                Add(lines, "Processor", pc.Processor);
                Add(lines, "Memory", pc.MemoryBytes is { } memory ? Format.MemoryGb(memory) : null);
                foreach (var d in pc.Disks)
                    Add(lines, "Disk", Join(d.Model, Format.Bytes(d.SizeBytes), d.MediaType == "Unknown" ? null : d.MediaType));
                foreach (var v in pc.Volumes)
                    Add(lines, v.Letter + " drive", Format.Bytes(v.FreeBytes) + " free of " + Format.Bytes(v.SizeBytes));
                foreach (var g in pc.Graphics)
                    Add(lines, "Graphics", g);
                break;

            case "signed_in_user":
                var u = s.SignedInUser;
                Add(lines, "Account", u.UserName);
                Add(lines, "Name", u.FullName);
                Add(lines, "Sign-in name", u.UserPrincipalName);
                Add(lines, "Account type", u.AccountType);
                Add(lines, "Administrator", u.IsLocalAdmin is { } admin ? (admin ? "yes" : "no") : null);
                // The list appears only when there are at least two profiles; every profile not
                // marked current is listed, by account name or else by its path.
                if (u.Profiles.Count > 1)
                    lines.Add("Other people with a profile on this PC: "
                        + string.Join(", ", u.Profiles.Where(p => !p.IsCurrentUser).Select(p => p.AccountName ?? p.Path)));
                break;

            case "join_state":
                var j = s.JoinState;
                Add(lines, "Connection", j.JoinType);
                Add(lines, "Domain", j.DomainName);
                Add(lines, "Workgroup", j.WorkgroupName);
                Add(lines, "Organisation", j.TenantDisplayName);
                Add(lines, "Work account", j.EntraUserEmail);
                break;

            case "installed_apps":
                // Join returns null when both name and version are blank, so such an app still
                // takes a line, as an empty string.
                lines.AddRange(s.InstalledApps.Apps.Select(a => Join(a.DisplayName, a.DisplayVersion) ?? ""));
                break;

            case "one_drive":
                foreach (var a in s.OneDrive.Accounts)
                    lines.Add($"{a.AccountType} account: {a.UserEmail}" + (a.TenantName == null ? "" : $" ({a.TenantName})"));
                foreach (var lib in s.OneDrive.Libraries)
                    lines.Add($"{lib.LibraryType}: {lib.MountPoint}");
                foreach (var f in s.OneDrive.KnownFolders)
                    lines.Add($"{f.Name}: " + (f.BackedUpToOneDrive ? "backed up" : "NOT backed up")
                        + (f.LocalBytes == null ? "" : ", " + Format.Bytes(f.LocalBytes) + " on this PC" + (f.SizeComplete ? "" : " (at least)")));
                break;

            case "outlook_data_files":
                var o = s.OutlookDataFiles;
                // A client gets a line only when it is installed or configured, so an absent
                // client adds nothing.
                if (o.Classic.Installed || o.Classic.Configured)
                    lines.Add("classic Outlook: " + ClientState(o.Classic, o.DefaultClient == "classic"));
                if (o.New.Installed || o.New.Configured)
                    lines.Add("Outlook (new): " + ClientState(o.New, o.DefaultClient == "new"));
                foreach (var acct in o.Accounts)
                {
                    // A classic account without its profile means nothing:
                    // the account lives inside the profile. For the new
                    // client, mark the account that is signed in.
                    var context = acct.Client == "classic" ? acct.ProfileName
                        : acct.IsPrimary ? "signed in" : null;
                    // Nulls are filtered out, so an account with no server that is the signed-in
                    // one gets " (signed in)", and one with neither gets no parentheses at all.
                    var detail = new[] { acct.Server, context }.Where(x => x != null).ToArray();
                    lines.Add($"{acct.Kind}: {acct.EmailAddress ?? acct.DisplayName ?? "account"}"
                        + (detail.Length == 0 ? "" : " (" + string.Join(", ", detail) + ")"));
                }
                foreach (var f in o.Files)
                    lines.Add(f.Path + " (" + (f.Exists ? Format.Bytes(f.SizeBytes) : "missing") + ")"
                        + (f.InOutlookProfile ? ", open in Outlook" : ""));
                break;

            case "browsers":
                foreach (var b in s.Browsers.Profiles)
                {
                    var signIn = b.SignedIn ? "signed in as " + b.AccountEmail : "not signed in";
                    var syncNote = b.SyncEvidence.Count == 0 ? "" : " (" + string.Join(", ", b.SyncEvidence) + ")";
                    lines.Add($"{b.Browser} \"{b.Name ?? b.Directory}\": {signIn}, sync: {ReportHtmlRenderer.SyncWording(b.SyncState)}{syncNote}"
                        + (b.HasBookmarksFile ? ", bookmarks file on this PC" : ""));
                }
                break;

            case "mapped_drives":
                foreach (var d in s.MappedDrives.Drives)
                    lines.Add(d.Letter + " " + d.RemotePath + (d.State == "connected" ? "" : " (" + d.State + ")"));
                break;

            case "printers":
                foreach (var p in s.Printers.Printers)
                    lines.Add(p.Name + (p.Host == null ? " (" + p.PortKind + ")" : $" ({p.PortKind} {p.Host})")
                        + (p.IsDefault ? ", default" : ""));
                break;

            case "network":
                foreach (var n in s.Network.Adapters)
                {
                    var name = string.IsNullOrWhiteSpace(n.Ssid) ? "" : " \"" + n.Ssid + "\"";
                    var ip = n.IPv4.Count == 0 ? "" : " " + string.Join(", ", n.IPv4);
                    // A null DhcpEnabled appends nothing, since the address mode is then unknown.
                    var dhcp = n.DhcpEnabled is { } d ? (d ? ", automatic address" : ", static address") : "";
                    lines.Add($"{n.Kind}{name} ({n.Name}, {n.Status}){ip}{dhcp}");
                }
                break;

            case "server_roles":
                var roles = s.ServerRoles;
                // When ServerRoles is null no lines are added here, and the fallback below turns
                // the result into "Nothing found.".
                if (roles != null)
                {
                    Add(lines, "Server type", roles.DomainName == null ? roles.ServerType : roles.ServerType + " (" + roles.DomainName + ")");
                    foreach (var r in roles.Roles)
                        lines.Add("Role: " + r.Name + (r.Parts.Count == 0 ? "" : " (" + string.Join(", ", r.Parts) + ")")
                            + (r.ServiceState == null ? "" : ", " + r.ServiceState));
                    foreach (var sh in roles.Shares)
                        lines.Add("Share: " + sh.Name + (sh.Path == null ? "" : " " + sh.Path)
                            + (sh.IsSystemShare ? " (created by Windows)" : ""));
                    foreach (var vm in roles.VirtualMachines)
                    {
                        // The VM state always leads, and each optional detail is appended only
                        // when it has a value.
                        var parts = new List<string> { vm.State };
                        if (vm.Generation is { } g) parts.Add($"generation {g}");
                        // MemoryMb is converted from megabytes to bytes, so 4096 becomes 4096 ×
                        // 1024 × 1024 before Format.Bytes formats it.
                        if (vm.MemoryMb is { } mem) parts.Add(Format.Bytes(mem * 1024 * 1024));
                        if (vm.VirtualProcessors is { } cpu) parts.Add(Format.Plural(cpu, "virtual CPU"));
                        if (vm.Disks.Count > 0)
                            parts.Add("disks: " + string.Join(", ", vm.Disks.Select(disk => disk.Path + " (" + Format.Bytes(disk.SizeBytes) + ")")));
                        lines.Add("VM: " + vm.Name + ", " + string.Join(", ", parts));
                    }
                }
                break;
        }

        // An empty list would read as a blank page; say so instead.
        if (lines.Count == 0)
            lines.Add("Nothing found.");

        // The list is returned typed as IReadOnlyList, so callers only read it.
        return lines;
    }

    // What a classic/new client says about itself, in one line.
    private static string ClientState(OutlookClientInfo client, bool isDefault)
    {
        // A configured client reports its account count, while one that is installed but
        // unconfigured reports that it has no account set up.
        var parts = new List<string>
        {
            client.Configured ? Format.Plural(client.AccountCount, "account") : "installed, no account set up",
        };
        if (client.Version != null) parts.Add("version " + client.Version);
        if (client.DefaultProfile != null) parts.Add("profile " + client.DefaultProfile);
        if (isDefault) parts.Add("opens by default");
        // With version "16.0", no default profile and isDefault true, the parts join to "N
        // accounts, version 16.0, opens by default", where the first part comes from
        // Format.Plural.
        return string.Join(", ", parts);
    }

    private static void Add(List<string> lines, string label, string? value)
    {
        // Whitespace counts as blank, so a value of " " leaves the label out entirely, just like
        // null.
        if (!string.IsNullOrWhiteSpace(value))
            lines.Add(label + ": " + value);
    }

    // Joins with single spaces, dropping the empty parts one at a time
    // rather than collapsing the whole line to null the moment any part
    // is missing.
    private static string? Join(params string?[] parts)
    {
        // For parts "Dell", null and "XPS 13", the null is skipped and the result is "Dell XPS
        // 13".
        var joined = string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        // An empty join becomes null, so Add treats it as missing and writes no line.
        return joined.Length == 0 ? null : joined;
    }
}
