/*
 * Builds the directory plan for a PST file search and resolves the trust context of scanned items.
 * Build gathers priority roots, which are the known folders plus the Outlook folders under local
 * and roaming AppData, keeping only the outermost of any nested roots. It also collects SharePoint
 * library mount points and the Packages and Temp cache roots. During traversal, ShouldSkip always
 * skips the listed folder names and the cache roots. In the profile pass it also skips the
 * priority and SharePoint roots. RunContextResolver treats machine-scope items as trusted, and
 * user-scope items as trusted only when the interactive and process user SIDs are both present,
 * match, and the process is not SYSTEM.
 */
using System.IO;
using System.Linq;
using TaldaDor.Core.Model;

namespace TaldaDor.Core.Parsing;

public sealed class PstScanPlan
{
    private readonly IReadOnlyList<string> _sharePointRoots;
    private readonly IReadOnlyList<string> _cacheRoots;

    internal PstScanPlan(string profileRoot, IReadOnlyList<string> priorityRoots,
        IReadOnlyList<string> sharePointRoots, IReadOnlyList<string> cacheRoots)
    {
        ProfileRoot = profileRoot;
        PriorityRoots = priorityRoots;
        _sharePointRoots = sharePointRoots;
        _cacheRoots = cacheRoots;
    }

    public string ProfileRoot { get; }
    public IReadOnlyList<string> PriorityRoots { get; }

    private static readonly string[] SkippedNames = { "node_modules", ".git", "$Recycle.Bin" };

    public bool ShouldSkip(string directory, bool profilePass)
    {
        // Trailing separators are trimmed so that "C:\src\node_modules\" yields "node_modules"
        // rather than an empty name.
        var name = Path.GetFileName(directory.TrimEnd('\\', '/'));
        if (SkippedNames.Any(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (_cacheRoots.Any(r => OneDriveParser.IsUnder(directory, r)))
        {
            return true;
        }

        // Outside the profile pass, only the skipped names and the cache roots are excluded.
        if (!profilePass)
        {
            return false;
        }

        // In the profile pass, directories under a priority root or a SharePoint mount are not
        // entered.
        if (PriorityRoots.Any(r => OneDriveParser.IsUnder(directory, r)))
        {
            return true;
        }

        return _sharePointRoots.Any(r => OneDriveParser.IsUnder(directory, r));
    }
}

public static class PstScanPlanner
{
    public static PstScanPlan Build(string profileRoot, string localAppData, string roamingAppData,
        IEnumerable<string> knownFolderPaths, IEnumerable<SyncedLibrary> libraries)
    {
        var priority = new List<string>();
        priority.AddRange(knownFolderPaths.Where(p => !string.IsNullOrWhiteSpace(p)));
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            priority.Add(Path.Combine(localAppData, "Microsoft", "Outlook"));
        }

        if (!string.IsNullOrWhiteSpace(roamingAppData))
        {
            priority.Add(Path.Combine(roamingAppData, "Microsoft", "Outlook"));
        }

        var deduped = new List<string>();
        foreach (var candidate in priority)
        {
            // Keeps only the outermost roots. If "C:\U\Documents" is kept first, then
            // "C:\U\Documents\Outlook" is dropped. If the nested path came first, adding the outer
            // one removes it.
            if (deduped.Any(p => OneDriveParser.IsUnder(candidate, p)))
            {
                continue;
            }

            deduped.RemoveAll(p => OneDriveParser.IsUnder(p, candidate));
            deduped.Add(candidate);
        }

        var sharePoint = libraries
            .Where(l => l.MountPoint != null
                        && l.LibraryType.StartsWith("SharePoint", StringComparison.OrdinalIgnoreCase))
            .Select(l => l.MountPoint!)
            .ToList();

        // The cache roots depend only on local AppData; with no local AppData path, nothing is
        // excluded as cache.
        var cache = new List<string>();
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            cache.Add(Path.Combine(localAppData, "Packages"));
            cache.Add(Path.Combine(localAppData, "Temp"));
        }

        return new PstScanPlan(profileRoot, deduped, sharePoint, cache);
    }
}

public static class RunContextResolver
{
    public static ItemContext ResolveContext(ItemScope scope, string? interactiveUserSid, string? processUserSid, bool isSystem)
    {
        // Machine-scope items are trusted regardless of which account is running.
        if (scope == ItemScope.Machine)
        {
            return ItemContext.Trusted;
        }

        if (isSystem)
        {
            return ItemContext.Untrusted;
        }

        // A missing SID on either side makes a user-scope item untrusted.
        if (string.IsNullOrEmpty(interactiveUserSid) || string.IsNullOrEmpty(processUserSid))
        {
            return ItemContext.Untrusted;
        }

        return string.Equals(interactiveUserSid, processUserSid, StringComparison.OrdinalIgnoreCase)
            ? ItemContext.Trusted
            : ItemContext.Untrusted;
    }
}
