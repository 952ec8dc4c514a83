using System.Text;
using TaldaDor.Core.Model;
namespace TaldaDor.Core.Report;

/// <summary>
/// Renders a snapshot as plain text for a caller who wants a one-off report
/// that can be pasted into a message or an existing ticket: a header, then
/// each section's status and summary, still as words.
/// </summary>
public static class ReportTextRenderer
{
    public static string Render(Snapshot s)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Contoso IT PC Checkup - {s.ComputerName}");
        // The format string pins the timestamp to minutes, so two runs within the same minute
        // print identical headers; the invariant culture keeps the machine's calendar out of it.
        sb.AppendLine(FormattableString.Invariant($"Collected {s.CollectedAtUtc:yyyy-MM-dd HH:mm} UTC by {s.RunContext.ProcessUser ?? "unknown user"}"));
        if (!string.IsNullOrWhiteSpace(s.ClientNote))
            sb.AppendLine($"Client: {s.ClientNote}");
        // A checkup run as the wrong person reports the wrong user's
        // OneDrive and the wrong printers, so say so up front.
        if (s.RunContext.OtherAccount)
            sb.AppendLine("NOTE: run under another account - per-user items are untrusted.");
        sb.AppendLine();

        // Numbering follows OrderedSections, so the text report and the page list sections in the
        // same order.
        var n = 1;
        foreach (var (key, title, section) in s.OrderedSections())
        {
            var badge = SnapshotFinalizer.ShowsOtherAccountBadge(key, s) ? " [Other account]" : "";
            sb.AppendLine($"{n++}. {title} [{section.Status}]{badge}");
            // Multi-line summaries keep their breaks, each line indented three spaces under its
            // numbered title.
            foreach (var line in section.Summary.Split('\n'))
                sb.AppendLine("   " + line);
            // The collector's own words on why a section could not be read,
            // so the technician sees a cause and not just "failed".
            if (section.Status != "collected" && section.Reason != null)
                sb.AppendLine("   Reason: " + section.Reason);
        }
        return sb.ToString();
    }
}
