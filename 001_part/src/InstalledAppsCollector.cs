using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

/// <summary>Desktop apps from the uninstall keys, and the user's Store apps.</summary>
internal static class InstalledAppsCollector
{
    /// <summary>The user's Store packages, by full name; also where Outlook (new) is looked for.</summary>
    public const string PackageRepositoryKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    public static InstalledAppsSection Collect(Snapshot s)
    {
        List<InstalledApp> apps = new();
        // On 64-bit Windows the 64-bit view is requested explicitly, so a 32-bit process still
        // reads the native keys.
        RegistryView native = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default;
        // The architecture is passed lowercased, for example "x64" or "arm64".
        foreach (UninstallRoot root in InstalledAppMapper.UninstallRoots(
            Environment.Is64BitOperatingSystem, RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()))
        {
            RegistryHive hive = root.Hive == UninstallHive.LocalMachine ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            using RegistryKey? uninstall = Reg.Open(hive, InstalledAppMapper.UninstallSubKey,
                root.View == RegistryViewKind.Registry32 ? RegistryView.Registry32 : native);
            foreach (var (name, key) in Reg.SubKeys(uninstall))
            {
                // Each subkey is disposed even when it yields no app.
                using (key)
                    if (InstalledAppMapper.FromRegistry(name, Reg.Values(key), root) is { } app)
                        apps.Add(app);
            }
        }

        using (RegistryKey? packages = Reg.Open(RegistryHive.CurrentUser, PackageRepositoryKey))
        {
            foreach (var (fullName, key) in Reg.SubKeys(packages))
            {
                using (key)
                    if (StorePackage(fullName, key.GetValue("PackageRootFolder") as string) is { } package
                        && InstalledAppMapper.FromStorePackage(package, ResolveIndirect) is { } app)
                        apps.Add(app);
            }
        }

        InstalledAppsSection section = new() { Apps = InstalledAppMapper.Finalize(apps, s.RunContext.UserContext) };
        section.Win32Count = section.Apps.Count(a => a.AppType == InstalledApp.AppTypes.Win32);
        section.StoreCount = section.Apps.Count(a => a.AppType == InstalledApp.AppTypes.Store);
        return section;
    }

    /// <summary>A package from its full name (name_version_arch_resource_publisher) and its manifest; null without a readable manifest.</summary>
    private static StorePackageRaw? StorePackage(string fullName, string? rootFolder)
    {
        string[] parts = fullName.Split('_');
        if (parts.Length != 5 || rootFolder == null)
            return null;
        string xml;
        try { xml = File.ReadAllText(Path.Combine(rootFolder, "AppxManifest.xml")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        XElement? properties = null;
        // Unparsable XML leaves properties null: both flags become false, the publisher falls back
        // to the publisher id, and the package still counts.
        try { properties = XDocument.Parse(xml).Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "Properties"); }
        catch (System.Xml.XmlException) { }
        // Only the exact text "true" after trimming sets a flag; "True" or "1" reads as false.
        bool Flag(string name) => properties?.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() == "true";
        string publisher = properties?.Elements().FirstOrDefault(e => e.Name.LocalName == "PublisherDisplayName")?.Value ?? parts[4];
        // The family name is name_publisherId, for example "Pkg_abc".
        return new StorePackageRaw(parts[0], fullName, parts[0] + "_" + parts[4], publisher, parts[1], parts[2],
            Flag("Framework"), Flag("ResourcePackage"), xml);
    }

    private static string? ResolveIndirect(string source)
    {
        StringBuilder text = new(1024);
        // Any nonzero HRESULT gives null; the buffer size is passed in characters (1024).
        try { return SHLoadIndirectString(source, text, (uint)text.Capacity, IntPtr.Zero) == 0 ? text.ToString() : null; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int SHLoadIndirectString(string source, StringBuilder output, uint size, IntPtr reserved);
}
