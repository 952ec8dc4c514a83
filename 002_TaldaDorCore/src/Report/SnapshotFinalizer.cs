using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

namespace TaldaDor.Core.Report;

/// <summary>
/// The last step of a scan: stamps whose evidence each item is and writes each section's headline.
/// </summary>
public static class SnapshotFinalizer
{
    /// <summary>Sections that hold per-user items, read from the account the tool runs as.</summary>
    private static readonly HashSet<string> PerUserSections = new() { "one_drive", "outlook_data_files", "browsers", "mapped_drives" };

    public static void Finalize(Snapshot s)
    {
        var rc = s.RunContext;
        foreach (ScopedItem item in s.MappedDrives.Drives.Cast<ScopedItem>().Concat(s.Printers.Printers))
            item.Context = RunContextResolver.ResolveContext(item.Scope, rc.InteractiveUserSid, rc.ProcessUserSid, rc.IsSystem);
        s.SignedInUser.Context = rc.UserContext;
        s.OneDrive.Context = rc.UserContext;
        foreach (var (key, _, section) in s.OrderedSections())
            section.Summary = SectionSummarizer.Summarize(key, s);
    }

    /// <summary>The run is under another account and the section holds per-user items.</summary>
    public static bool ShowsOtherAccountBadge(string key, Snapshot s) =>
        s.RunContext.OtherAccount && PerUserSections.Contains(key);
}
