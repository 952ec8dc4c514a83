using System.Globalization;

namespace TaldaDor.Core.Report;

/// <summary>
/// Presentation helpers for the report. One culture in the whole program, so display
/// formatting never depends on the machine's locale.
/// </summary>
public static class Format
{
    /// <summary>
    /// Every helper here formats with this culture, so dates and decimals come out the same
    /// whatever locale the machine uses.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>KB/MB/GB/TB with a colloquial, customer-facing magnitude ("4 GB").</summary>
    public static string Bytes(long? bytes)
    {
        // Null means the size was never read, which is different from an empty file: zero falls
        // through and prints "0 bytes".
        if (bytes is null) return "unknown size";
        double value = bytes.Value;
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        int i = 0;
        // The loop stops at TB, so a petabyte-scale value prints as a large TB number rather than
        // running off the end of the units array.
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        // Plain bytes are printed from the original integer, because the double is only needed
        // once a division has happened.
        if (i == 0) return bytes.Value.ToString(Inv) + " bytes";
        // Two significant figures after a decimal point only buys false precision on a field update.
        return value < 10 ? value.ToString("0.#", Inv) + " " + units[i] : Math.Round(value).ToString(Inv) + " " + units[i];
    }

    /// <summary>GB with an honest unit - "0.9 GB", not "0.86 GiB" and not a rounded-up "1 GB".</summary>
    public static string MemoryGb(long bytes)
    {
        // Dividing by 1024³ gives the binary gigabyte, so 8589934592 bytes prints "8 GB" and
        // 966367641 bytes prints "0.9 GB".
        double gb = bytes / 1073741824.0;
        return gb < 1 ? gb.ToString("0.#", Inv) + " GB" : Math.Round(gb).ToString(Inv) + " GB";
    }

    /// <summary>
    /// Three items give "a, b and c"; there is no serial comma before "and", and an empty list
    /// gives an empty string.
    /// </summary>
    public static string JoinAnd(IReadOnlyList<string> parts) => parts.Count switch
    {
        0 => "",
        1 => parts[0],
        _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1],
    };

    /// <summary>
    /// The default plural only appends "s", so irregular words need the plural argument; zero takes
    /// the plural form, as in "0 files".
    /// </summary>
    public static string Plural(long count, string singular, string? plural = null)
        => count.ToString(Inv) + " " + (count == 1 ? singular : plural ?? singular + "s");

    /// <summary>Local time, minutes precision.</summary>
    public static string Date(DateTimeOffset? value)
        => value?.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Inv) ?? "";
}
