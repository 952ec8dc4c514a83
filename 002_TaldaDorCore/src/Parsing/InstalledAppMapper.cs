namespace TaldaDor.Core.Parsing;

using System.Globalization;
using System.Text.RegularExpressions;
using TaldaDor.Core.Model;

/// <summary>
/// Builds <see cref="InstalledApp"/> rows from raw uninstall-key values and Store-package
/// facts.
///
/// Both are pure: raw data goes in, an apply/skip/name decision comes out. The component reads
/// the registry and enumerates packages, then hands the values here.
///
/// A registry row the mapper skips was Windows saying "do not show this" — an update, a
/// setting surfaced as a component, or a row whose parent is another update. A Store package
/// the mapper skips is a framework, a resources-only package, or one kept out of the app list.
/// </summary>
public static partial class InstalledAppMapper
{
    /// <summary>Where both 64-bit and 32-bit uninstall rows live on 64-bit Windows.</summary>
    public const string UninstallSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Machine, then Machine (x86) on 64-bit Windows, then User.
    /// </summary>
    public static IReadOnlyList<UninstallRoot> UninstallRoots(bool is64BitOperatingSystem, string nativeArchitecture)
    {
        // The native view of the machine hive always comes first, so the row order in the result
        // follows the order roots are listed here.
        var roots = new List<UninstallRoot>
        {
            new(UninstallHive.LocalMachine, RegistryViewKind.Native,
                "Machine", nativeArchitecture,
                @"HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };
        if (is64BitOperatingSystem)
        {
            // Only 64-bit Windows has a separate 32-bit view; on 32-bit Windows the native view
            // already holds every machine-wide row.
            roots.Add(new(UninstallHive.LocalMachine, RegistryViewKind.Registry32,
                "Machine(x86)", "x86",
                @"HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"));
        }
        // The user hive has no separate 32-bit view here, so it is read once in the native view
        // and labelled with the native architecture.
        roots.Add(new(UninstallHive.CurrentUser, RegistryViewKind.Native,
            "User", nativeArchitecture,
            @"HKCU:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"));
        return roots;
    }

    /// <summary>Map one uninstall key to a row, or null when Windows says to skip it.</summary>
    public static InstalledApp? FromRegistry(
        string keyName,
        IReadOnlyDictionary<string, object> values,
        UninstallRoot root)
    {
        var displayName = Str(values, "DisplayName");
        if (string.IsNullOrWhiteSpace(displayName)) { return null; }

        // 1 = a setting surfaced as a component, not an application.
        if (IsOne(values, "SystemComponent")) { return null; }
        // Update rows hang off a parent application; counting them too would double every patch.
        if (!string.IsNullOrWhiteSpace(Str(values, "ParentKeyName"))) { return null; }

        // These release types mark patches that would otherwise appear as extra applications
        // beside the product they update.
        var releaseType = Str(values, "ReleaseType");
        if (releaseType is "Security Update" or "Update Rollup" or "Hotfix") { return null; }

        var uninstallString = Str(values, "UninstallString");
        string? productCode = null;
        // A key name that is itself a braced 36-character GUID is taken as the MSI product code as
        // it stands.
        if (MsiKeyName().IsMatch(keyName))
        {
            productCode = keyName;
        }
        else if (uninstallString is not null)
        {
            // Otherwise the first braced GUID found in the uninstall command is used, such as the
            // one after "MsiExec.exe /X"; a command with no GUID leaves the code null.
            var inString = MsiInString().Match(uninstallString);
            if (inString.Success) { productCode = inString.Groups[1].Value; }
        }

        return new InstalledApp
        {
            DisplayName = displayName.Trim(),
            DisplayVersion = Str(values, "DisplayVersion"),
            Publisher = Str(values, "Publisher"),
            InstallDate = Str(values, "InstallDate"),
            AppType = "Win32",
            Scope = root.Scope,
            Architecture = root.Architecture,
            UninstallString = uninstallString,
            QuietUninstallString = Str(values, "QuietUninstallString"),
            MsiProductCode = productCode,
            Identifier = keyName,
            Source = root.Path,
        };
    }

    /// <summary>
    /// Map one Store package to a row, or null when it is a framework, a resources-only
    /// package, or has a manifest that says "do not show this in the app list".
    /// </summary>
    /// <param name="resolveIndirect">
    /// Resolves an <c>ms-resource:</c> identifier to its string. Injected rather than called
    /// directly so the mapper stays free of WinRT types and native calls. May return null.
    /// </param>
    public static InstalledApp? FromStorePackage(
        StorePackageRaw pkg,
        Func<string, string?>? resolveIndirect)
    {
        // Frameworks are shared runtime libraries; counting them would swamp the sheet.
        if (pkg.IsFramework) { return null; }
        // A resources-only package is a bundle of languages, no code and no identity of its own.
        if (pkg.IsResourcePackage || pkg.PackageFullName.Contains(".Resources_", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string? displayName = null;
        bool? hasAppListEntry = null;
        // A missing or unparseable manifest leaves both the name and the list flag null, so the
        // package is kept and named after the package itself.
        if (pkg.ManifestXml is not null && AppxManifestParser.TryParse(pkg.ManifestXml, out var manifest))
        {
            hasAppListEntry = manifest.HasAppListEntry;
            displayName = ResolveName(manifest.PackageDisplayName, pkg.PackageFullName, resolveIndirect);
            if (string.IsNullOrWhiteSpace(displayName))
            {
                // The first application name that resolves wins, in manifest order, when the
                // package-level name is blank or cannot be resolved.
                displayName = manifest.ApplicationDisplayNames
                    .Select(n => ResolveName(n, pkg.PackageFullName, resolveIndirect))
                    .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
            }
        }

        // A package the manifest keeps out of Windows' app list stays out of the sheet.
        if (hasAppListEntry == false) { return null; }
        // Nothing resolved: fall back to the package's own name rather than inventing one.
        if (string.IsNullOrWhiteSpace(displayName)) { displayName = pkg.Name; }

        return new InstalledApp
        {
            DisplayName = displayName,
            DisplayVersion = pkg.Version,
            Publisher = pkg.Publisher,
            AppType = "Store",
            Scope = "User", // Store packages are per-user in enumeration.
            Architecture = pkg.Architecture,
            PackageFullName = pkg.PackageFullName,
            PackageFamilyName = pkg.PackageFamilyName,
            HasAppListEntry = hasAppListEntry,
            Identifier = pkg.PackageFullName,
            Source = "AppxPackage",
        };
    }

    /// <summary>
    /// Order, stamp context and de-duplicate. User-scope rows carry the user's context; an app
    /// installed at both machine and user level keeps both rows.
    /// </summary>
    public static List<InstalledApp> Finalize(IEnumerable<InstalledApp> apps, ItemContext userContext)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var kept = new List<InstalledApp>();
        foreach (var app in apps)
        {
            // Key on the row's type, scope, identifier and name.
            var key = $"{app.AppType}|{app.Scope}|{app.Identifier}|{app.DisplayName}";
            // The first row with a given key wins and later duplicates are dropped, so the order
            // of the input decides which copy is kept.
            if (!seen.Add(key)) { continue; }
            // Machine-scope rows carry no context value; only user-scope rows are stamped.
            app.ContextValue = app.Scope == "User" ? ContextName(userContext) : null;
            kept.Add(app);
        }
        // The name is compared ignoring case, so "Zoom" and "zoom" sort together, and the app type
        // then breaks the tie.
        return kept
            .OrderBy(a => a.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(a => a.AppType, StringComparer.Ordinal)
            .ToList();
    }

    public static string ContextName(ItemContext context) =>
        context == ItemContext.Trusted ? "trusted" : "untrusted";

    private static string? ResolveName(
        string? raw,
        string packageFullName,
        Func<string, string?>? resolveIndirect)
    {
        if (string.IsNullOrWhiteSpace(raw)) { return null; }
        // A literal name in the manifest needs no resolution.
        if (!raw.StartsWith("ms-resource:", StringComparison.OrdinalIgnoreCase)
            && !raw.StartsWith("@{", StringComparison.Ordinal))
        {
            return raw;
        }
        // Without a resolver an indirect name yields null rather than the raw reference, which
        // lets the caller move on to the next candidate name.
        if (resolveIndirect is null) { return null; }
        // An already-wrapped indirect string passes as it is; a bare "ms-resource:" is
        // wrapped with the package's full name.
        var identifier = raw.StartsWith("@{", StringComparison.Ordinal)
            ? raw
            : "@{" + packageFullName + "?" + raw + "}";
        // For example, "ms-resource:AppName" in package "A_1.0_x64__abc" becomes
        // "@{A_1.0_x64__abc?ms-resource:AppName}".
        var resolved = resolveIndirect(identifier);
        return string.IsNullOrWhiteSpace(resolved) ? null : resolved;
    }

    private static string? Str(IReadOnlyDictionary<string, object> values, string name)
    {
        if (!values.TryGetValue(name, out var value) || value is null) { return null; }
        // Numeric values are formatted invariantly.
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    private static bool IsOne(IReadOnlyDictionary<string, object> values, string name)
    {
        if (!values.TryGetValue(name, out var value) || value is null) { return false; }
        // The value is compared as text, so a DWORD 1 and a string "1" both count; anything that
        // does not parse counts as not set.
        return long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out var n) && n == 1;
    }

    private static Regex MsiKeyName() => new(@"^\{[0-9A-Fa-f-]{36}\}$");

    private static Regex MsiInString() => new(@"(\{[0-9A-Fa-f-]{36}\})");
}
