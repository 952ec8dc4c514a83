using System.Security;
using Microsoft.Win32;

/// <summary>Registry reads for the collectors: a key or value that is absent or unreadable is a fact not read.</summary>
internal static class Reg
{
    /// <summary>
    /// Returns null when the key is absent or access is refused. Any other exception still reaches
    /// the caller.
    /// </summary>
    public static RegistryKey? Open(RegistryHive hive, string path, RegistryView view = RegistryView.Default)
    {
        try
        {
            return RegistryKey.OpenBaseKey(hive, view).OpenSubKey(path);
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    public static object? Value(RegistryHive hive, string path, string name)
    {
        using RegistryKey? key = Open(hive, path);
        return key?.GetValue(name);
    }

    public static string? String(RegistryHive hive, string path, string name) => Value(hive, path, name) as string;

    /// <summary>Each readable subkey's name, opened; the caller disposes each.</summary>
    public static IEnumerable<(string Name, RegistryKey Key)> SubKeys(RegistryKey? key)
    {
        // A null key yields nothing, so callers can pass Open's result straight in.
        if (key == null)
            yield break;
        // A subkey that can't be opened is skipped, so fewer pairs may come back than
        // GetSubKeyNames listed.
        foreach (string name in key.GetSubKeyNames())
        {
            RegistryKey? sub;
            try { sub = key.OpenSubKey(name); }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException) { continue; }
            if (sub != null)
                yield return (name, sub);
        }
    }

    public static Dictionary<string, object> Values(RegistryKey key)
    {
        // Value names compare ignoring case, as the registry does. A value that reads back null is
        // left out.
        Dictionary<string, object> values = new(StringComparer.OrdinalIgnoreCase);
        foreach (string name in key.GetValueNames())
            if (key.GetValue(name) is { } value)
                values[name] = value;
        return values;
    }
}
