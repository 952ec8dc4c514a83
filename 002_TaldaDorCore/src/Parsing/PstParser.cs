using TaldaDor.Core.Model;

namespace TaldaDor.Core.Parsing;

/// <summary>
/// One PST reference from the classic client's profile registry: <c>Path</c> is
/// already decoded with <see cref="PstParser.DecodePstPath"/> by the caller that
/// reads the registry - this type gives the merge step an IO-free input.
/// </summary>
public sealed record PstProfileReference(string Path, string ProfileName);

/// <summary>
/// One `.pst`/`.ost` file as found on disk by the PST-enumeration walk - all the
/// raw filesystem facts <i>except</i> anything profile-related. Kept separate from
/// <see cref="PstFile"/> (and from <see cref="PstProfileReference"/>) so each of the
/// read-the-filesystem step and the read-the-profile-registry step can be built
/// and tested independently, then combined by
/// <see cref="PstParser.Merge"/>.
/// </summary>
public sealed record PstDiskEntry(string Path, long SizeBytes, DateTimeOffset LastModified);

/// <summary>
/// Pure combining/decoding for the classic client's PST inventory - no registry
/// or filesystem IO anywhere in this type, so the whole merge step can be
/// unit-tested on any machine.
/// </summary>
public static class PstParser
{
    /// <summary>
    /// Registry value name in a profile's data-file subkey, decoded with
    /// <see cref="DecodePstPath"/>.
    /// </summary>
    public const string PstPathValueName = "001f6700";

    /// <summary>
    /// Decodes <paramref name="data"/> (a raw registry REG_BINARY value) to a path,
    /// or null if the value isn't readable at all. Alias for
    /// <see cref="DecodeUnicodeValue"/>.
    /// </summary>
    public static string? DecodePstPath(byte[] data) => DecodeUnicodeValue(data);

    /// <summary>
    /// Decodes <paramref name="data"/> (a raw registry REG_BINARY value) as a
    /// plain null-terminated UTF-16 LE string - reads straight to the first U+0000,
    /// trims, nothing more.
    /// </summary>
    public static string? DecodeUnicodeValue(byte[] data)
    {
        // Fewer than two bytes can't hold one UTF-16 character.
        if (data is null || data.Length < 2) return null;

        // A trailing odd byte is dropped; e.g. 7 bytes decode as 6, giving three characters.
        int usable = data.Length - (data.Length % 2);
        string s = System.Text.Encoding.Unicode.GetString(data, 0, usable);
        int nul = s.IndexOf('\0');
        // Anything after the first terminator, such as buffer padding, is discarded.
        if (nul >= 0) s = s[..nul];

        s = s.Trim();
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// Joins the two independently-read sources into one report: which PSTs exist
    /// on disk (with size and last-modified), which are referenced by any Outlook
    /// profile (by path), and the union of both - `.ost` files included as
    /// on-disk only.
    /// </summary>
    /// <param name="profileRefs">
    /// Paths referenced by any classic Outlook profile - caller has already
    /// decoded them with <see cref="DecodePstPath"/> /
    /// <see cref="DecodeUnicodeValue"/>.
    /// </param>
    /// <param name="diskEntries">PSTs/OSTs found by the user-profile filesystem walk.</param>
    /// <param name="statFile">
    /// Resolves a profile-referenced path <i>not already on the disk list</i>
    /// (mapped drive, roaming share, etc.) into its real on-disk content - size
    /// and last-modified, or null if it genuinely doesn't exist. Kept as an
    /// injected delegate rather than a built-in `File.Exists` call so the merge
    /// step stays pure (no filesystem access of its own) for unit tests.
    /// </param>
    public static List<PstFile> Merge(
        IEnumerable<PstProfileReference> profileRefs,
        IEnumerable<PstDiskEntry> diskEntries,
        Func<string, PstDiskEntry?> statFile)
    {
        var byPath = new Dictionary<string, PstFile>(StringComparer.OrdinalIgnoreCase);

        foreach (var disk in diskEntries)
        {
            // Disk entries come first, so a profile reference to the same file reuses this entry
            // and keeps its disk facts; a duplicate disk path keeps only the last one.
            byPath[Normalize(disk.Path)] = new PstFile
            {
                Path = disk.Path,
                SizeBytes = disk.SizeBytes,
                LastModified = disk.LastModified,
                Exists = true,
                FoundOnDisk = true,
            };
        }

        foreach (var profile in profileRefs)
        {
            // Only PST-shaped paths belong in this list - a profile's registry
            // value occasionally holds something else entirely.
            if (!profile.Path.EndsWith(".pst", StringComparison.OrdinalIgnoreCase)) continue;

            string key = Normalize(profile.Path);
            // statFile is called only for paths missing from the disk list, so found files are
            // never looked up a second time.
            if (!byPath.TryGetValue(key, out var entry))
            {
                var stat = statFile(profile.Path);
                entry = new PstFile
                {
                    Path = profile.Path,
                    SizeBytes = stat?.SizeBytes,
                    LastModified = stat?.LastModified,
                    Exists = stat is not null,
                };
                byPath[key] = entry;
            }

            entry.InOutlookProfile = true;
            // When several profiles reference one file, the first one listed keeps its name.
            entry.ProfileName ??= profile.ProfileName;
        }

        // Referenced-by-an-Outlook-profile entries first, then by path -
        // this is the report's natural reading order.
        return byPath.Values
            .OrderByDescending(f => f.InOutlookProfile)
            .ThenBy(f => f.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Matching ignores case and treats "/" and "\" alike, so "C:/Mail/a.pst" and "c:\mail\A.PST"
    /// become one entry; the first path seen is the one shown.
    /// </summary>
    static string Normalize(string path) => path.Replace('/', '\\').TrimEnd('\\');

    /// <summary>
    /// Which Office version subkeys to check for the classic client
    /// (Office 2013 / 2016).
    /// </summary>
    public static readonly IReadOnlyList<string> OfficeVersions = ["15.0", "16.0"];
}
