using Microsoft.Win32;

/// <summary>
/// Registry keys, folders and environment variables a test puts where Windows would hold them
/// (here, Mono's file-backed registry), all removed again on dispose.
/// </summary>
internal sealed class Seeds : IDisposable
{
    private readonly List<(RegistryKey Root, string Path)> _keys = new();
    private readonly Dictionary<string, string?> _environment = new();

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "taldador-" + Guid.NewGuid().ToString("N"));

    public Seeds() => Directory.CreateDirectory(Folder);

    /// <summary>Creates the key with its values; the topmost key it had to create is deleted on dispose.</summary>
    public void Key(RegistryKey root, string path, params (string Name, object Value)[] values)
    {
        string[] parts = path.Split('\\');
        for (int i = 1; i <= parts.Length; i++)
        {
            string part = string.Join("\\", parts.Take(i));
            using RegistryKey? existing = root.OpenSubKey(part);
            if (existing == null)
            {
                _keys.Add((root, part));
                break;
            }
        }
        using RegistryKey key = root.CreateSubKey(path);
        foreach (var (name, value) in values)
            key.SetValue(name, value);
    }

    public string File(string relative, string text)
    {
        string path = Path.Combine(new[] { Folder }.Concat(relative.Split('/')).ToArray());
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public void Environment(string name, string value)
    {
        if (!_environment.ContainsKey(name))
            _environment[name] = System.Environment.GetEnvironmentVariable(name);
        System.Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>The repository's folder of stand-ins.</summary>
    public static string Stubs()
    {
        DirectoryInfo? dir = new(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir!.FullName, "stubs")))
            dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs");
    }

    public void Dispose()
    {
        foreach (var (root, path) in Enumerable.Reverse(_keys))
            root.DeleteSubKeyTree(path, false);
        foreach (KeyValuePair<string, string?> variable in _environment)
            System.Environment.SetEnvironmentVariable(variable.Key, variable.Value);
        Directory.Delete(Folder, true);
    }
}
