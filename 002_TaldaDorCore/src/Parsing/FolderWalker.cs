using TaldaDor.Core.Collection;

namespace TaldaDor.Core.Parsing;

/// <summary>
/// Iterative folder walk that does not descend into junction/symlink reparse points;
/// reparse-point directories that carry cloud placeholder attributes are still descended into.
/// </summary>
public static class FolderWalker
{
    private const FileAttributes CloudDirectoryAttributes = (FileAttributes)0x1C_0000; // RECALL_ON_OPEN | PINNED | UNPINNED

    public static bool ShouldDescend(FileAttributes directoryAttributes)
    {
        if ((directoryAttributes & FileAttributes.ReparsePoint) == 0) return true;
        // A reparse-point directory is entered only if it carries a cloud attribute or bit
        // 0x40_0000, so junctions and symlinks are never followed.
        return (directoryAttributes & (CloudDirectoryAttributes | (FileAttributes)0x40_0000)) != 0;
    }

    public static FolderSizeResult MeasureLocalSize(string root, IDirectoryLister lister, WalkBudget budget)
    {
        long bytes = 0;
        long files = 0;
        long cloudOnly = 0;
        int inaccessible = 0;

        bool complete = Walk(root, lister, budget, skipDirectory: null, entry =>
        {
            if (OneDriveFileClassifier.CountsTowardLocalSize(entry.Attributes))
            {
                bytes += entry.Length;
                files++;
            }
            else
            {
                cloudOnly++;
            }
        }, ref inaccessible);

        return new FolderSizeResult(bytes, files, cloudOnly, complete, inaccessible);
    }

    public static FileSearchResult FindFiles(
        string root,
        IDirectoryLister lister,
        WalkBudget budget,
        Func<DirEntry, bool> match,
        Func<string, bool>? skipDirectory = null)
    {
        var matches = new List<DirEntry>();
        int inaccessible = 0;

        bool complete = Walk(root, lister, budget, skipDirectory, entry =>
        {
            if (match(entry)) matches.Add(entry);
        }, ref inaccessible);

        return new FileSearchResult(matches, complete, inaccessible);
    }

    /// <summary>
    /// Depth-first with an explicit stack, so deep trees cannot overflow the call stack. Returns
    /// false only when the budget expires.
    /// </summary>
    private static bool Walk(
        string root,
        IDirectoryLister lister,
        WalkBudget budget,
        Func<string, bool>? skipDirectory,
        Action<DirEntry> onFile,
        ref int inaccessible)
    {
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0)
        {
            // The budget is checked once per directory, before listing. On expiry, totals gathered
            // so far are kept and marked incomplete.
            if (budget.Expired) return false;

            string path = stack.Pop();
            List<DirEntry> children;
            try
            {
                // ToList forces the listing inside the try, so errors raised during lazy
                // enumeration are caught here.
                children = lister.List(path).ToList();
            }
            catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or System.Security.SecurityException)
            {
                // An unreadable directory is counted and skipped and does not make the walk
                // incomplete.
                inaccessible++;
                continue;
            }

            foreach (var child in children)
            {
                if (child.IsDirectory)
                {
                    // A null skipDirectory, or one returning false, allows descent. Only true
                    // prunes.
                    if (ShouldDescend(child.Attributes) && skipDirectory?.Invoke(child.FullPath) != true)
                    {
                        stack.Push(child.FullPath);
                    }
                }
                else
                {
                    onFile(child);
                }
            }
        }

        return true;
    }
}
