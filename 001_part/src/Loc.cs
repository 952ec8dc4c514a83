using System.Text.Json;

/// <summary>The window's texts, from the strings file embedded in the program.</summary>
internal static class Loc
{
    private static readonly Lazy<Dictionary<string, string>> Strings = new(Load);

    /// <summary>The text for <paramref name="key"/>; an unknown key returns the key itself.</summary>
    public static string Text(string key) => Strings.Value.TryGetValue(key, out string? text) ? text : key;

    private static Dictionary<string, string> Load()
    {
        using Stream stream = typeof(Loc).Assembly.GetManifestResourceStream("TaldaDor.strings.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
