namespace TaldaDor.Core.Parsing;

using System.Xml;
using System.Xml.Linq;

/// <summary>
/// Reads two things out of a package's AppxManifest, and nothing else: its display naming and
/// whether it appears in the app list.
///
/// <para>
/// DisplayName is <i>required</i> by the Appx schema, so when it is present it is a real
/// string or an <c>ms-resource:</c> reference — never something to invent.
/// </para>
///
/// <para>
/// Elements are matched by local name, so a manifest that re-declares its default namespace
/// still parses.
/// </para>
/// </summary>
public static class AppxManifestParser
{
    /// <summary>What the manifest says about display naming and list presence.</summary>
    /// <param name="PackageDisplayName">
    /// <c>Properties/DisplayName</c>; may be an <c>ms-resource:</c> reference or null when
    /// absent.
    /// </param>
    /// <param name="ApplicationDisplayNames">
    /// Each non-blank <c>Application/VisualElements/@DisplayName</c>, document order.
    /// </param>
    /// <param name="HasAppListEntry">
    /// True when at least one application does not declare <c>AppListEntry="none"</c>; false
    /// when every application declares it, or there is no application.
    /// </param>
    public sealed record Result(
        string? PackageDisplayName,
        IReadOnlyList<string> ApplicationDisplayNames,
        bool HasAppListEntry);

    public static bool TryParse(string xml, out Result result)
    {
        // The result is reset first, so callers see an empty result whenever parsing fails.
        result = new Result(null, Array.Empty<string>(), false);
        XDocument doc;
        try
        {
            doc = XDocument.Parse(xml);
        }
        catch (XmlException)
        {
            return false;
        }

        var root = doc.Root;
        if (root is null || root.Name.LocalName != "Package") { return false; }

        var displayName = root.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Properties")
            ?.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "DisplayName")
            ?.Value;

        var applications = root.Elements()
            .FirstOrDefault(e => e.Name.LocalName == "Applications")
            ?.Elements().Where(e => e.Name.LocalName == "Application").ToList()
            ?? new List<XElement>();

        var names = new List<string>();
        var hasListEntry = false;
        foreach (var app in applications)
        {
            var ve = app.Elements().FirstOrDefault(e => e.Name.LocalName == "VisualElements");
            var entry = ve?.Attribute("AppListEntry")?.Value;
            // A missing or blank AppListEntry counts as listed; only an explicit "none", in any
            // letter case, keeps an application out.
            if (string.IsNullOrWhiteSpace(entry) || !entry.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                hasListEntry = true;
            }
            // An Application with no VisualElements adds no name, but it still counts as listed.
            var displayNameAttr = ve?.Attribute("DisplayName")?.Value;
            if (!string.IsNullOrWhiteSpace(displayNameAttr)) { names.Add(displayNameAttr); }
        }

        result = new Result(
            displayName,
            names,
            hasListEntry);
        return true;
    }
}
