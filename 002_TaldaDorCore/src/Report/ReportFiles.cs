namespace TaldaDor.Core.Report;

/// <summary>
/// Where a saved report goes, and what it is called.
///
/// Pure path and name building - no I/O. Saving itself is deliberately not here.
/// </summary>
public static class ReportFiles
{
    /// <summary>
    /// Folders tried in order until one accepts the file: the public folder a technician can walk
    /// off with, then a per-user one, then Windows' own temp folder. A base folder that is blank
    /// is skipped, so the list never holds an entry built from nothing.
    /// </summary>
    public static IReadOnlyList<string> CandidateDirectories(string programData, string documents, string temp)
    {
        // The order of the list is the order saves are attempted in, so adding a folder means
        // choosing its place in the fallback chain.
        var dirs = new List<string>();
        if (!string.IsNullOrWhiteSpace(programData)) dirs.Add(Path.Combine(programData, "MireDor", "Reports"));
        if (!string.IsNullOrWhiteSpace(documents)) dirs.Add(Path.Combine(documents, "SOLBETRO Computers PC Checkup"));
        if (!string.IsNullOrWhiteSpace(temp)) dirs.Add(Path.Combine(temp, "MireDor-PC-Checkup"));
        return dirs;
    }

    /// <summary>
    /// "PC-Checkup_&lt;computer&gt;_&lt;UTC timestamp&gt;" - shared by every file of a save.
    /// </summary>
    public static string BaseName(string computerName, DateTimeOffset collectedAtUtc)
        => FormattableString.Invariant($"PC-Checkup_{SafeFileSegment(computerName)}_{collectedAtUtc.UtcDateTime:yyyyMMdd-HHmmss}");

    /// <summary>Keeps a computer name usable inside a file name: no path separators, no control
    /// characters, no leading or trailing dots or dashes, nothing long.</summary>
    public static string SafeFileSegment(string value)
    {
        // The explicit characters are added on top of the platform list, which keeps the rules the
        // same whether or not that list already contains them.
        var invalid = new HashSet<char>(Path.GetInvalidFileNameChars()) { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };
        var clean = new System.Text.StringBuilder(value.Length);
        foreach (char ch in value.Trim())
            clean.Append(invalid.Contains(ch) || char.IsControl(ch) || char.IsWhiteSpace(ch) ? '-' : ch);
        // Trimming happens after replacement, so a name like " .PC. " loses the dashes that came
        // from its spaces as well as its outer dots.
        var result = clean.ToString().Trim('-', '.');
        // The name is cut at 40 characters after trimming, so a cut can leave a trailing dot or
        // dash in place.
        if (result.Length > 40) result = result[..40];
        // A name with nothing usable left, for example one made only of dots, becomes "PC", so the
        // file name never holds an empty segment.
        return result.Length == 0 ? "PC" : result;
    }
}
