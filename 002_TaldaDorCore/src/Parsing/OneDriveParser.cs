/*
 * Turns raw OneDrive and shell-folder registry values into model records: signed-in accounts,
 * synced libraries and known-folder states. Callers read value dictionaries from the keys named in
 * the constants and pass them in. ResolveKnownFolder needs the accounts already parsed, because it
 * checks each expanded folder path against every account's UserFolder root. Shared helpers turn
 * slashes into backslashes and whitespace-only strings into null.
 */
using TaldaDor.Core.Model;

namespace TaldaDor.Core.Parsing;

public static class OneDriveParser
{
    public const string AccountsKey = @"Software\Microsoft\OneDrive\Accounts";
    public const string ProvidersKey = @"Software\SyncEngines\Providers\OneDrive";
    public const string UserShellFoldersKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\User Shell Folders";

    /// <summary>
    /// Pairs each display name with its value name under User Shell Folders; Documents is stored
    /// under "Personal".
    /// </summary>
    public static readonly IReadOnlyList<(string Name, string RegistryName)> KnownFolders = new[]
    {
        ("Desktop", "Desktop"),
        ("Documents", "Personal"),
        ("Pictures", "My Pictures"),
    };

    /// <summary>
    /// Returns null when both email and folder are blank, or when the key is neither "Personal" nor
    /// starts with "Business" (so "Business1" counts). DisplayName doubles as the tenant name for
    /// business accounts only.
    /// </summary>
    public static OneDriveAccount? ParseAccount(string keyName, IReadOnlyDictionary<string, object?> values)
    {
        var email = Str(values, "UserEmail");
        var folder = Str(values, "UserFolder");
        if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        var isPersonal = keyName.Equals("Personal", StringComparison.OrdinalIgnoreCase);
        var isBusiness = keyName.StartsWith("Business", StringComparison.OrdinalIgnoreCase);
        if (!isPersonal && !isBusiness)
        {
            return null;
        }

        return new OneDriveAccount
        {
            Key = keyName,
            AccountType = isPersonal ? "Personal" : "Business",
            UserEmail = Blank(email),
            DisplayName = Blank(Str(values, "DisplayName")),
            TenantName = isPersonal ? null : Blank(Str(values, "DisplayName")),
            TenantId = Blank(Str(values, "ConfiguredTenantId")),
            UserFolder = Blank(folder),
        };
    }

    public static SyncedLibrary? ParseLibrary(string providerId, IReadOnlyDictionary<string, object?> values)
    {
        var mountPoint = Str(values, "MountPoint");
        // WebUrl is read only when UrlNamespace is absent or null; an empty UrlNamespace string is
        // kept and then blanked later.
        var url = Str(values, "UrlNamespace") ?? Str(values, "WebUrl");
        if (string.IsNullOrWhiteSpace(mountPoint) && string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var rawType = Str(values, "LibraryType") ?? "";
        var isFolderScope = Str(values, "IsFolderScope") == "1";
        // Matching is case-insensitive, so "TeamSite" with IsFolderScope "1" gives "SharePoint
        // folder"; unrecognised types pass through with their original casing.
        string libraryType = rawType.ToLowerInvariant() switch
        {
            "mysite" => "OneDrive",
            "teamsite" => isFolderScope ? "SharePoint folder" : "SharePoint library",
            "" => "Unknown",
            _ => rawType,
        };

        return new SyncedLibrary
        {
            ProviderId = providerId,
            MountPoint = Blank(mountPoint),
            Url = Blank(url),
            LibraryType = libraryType,
            Name = Blank(mountPoint) is { } mp ? LastSegment(mp) : null,
        };
    }

    public static KnownFolderState ResolveKnownFolder(string name, string? rawValue,
        IReadOnlyDictionary<string, string> environment, IEnumerable<OneDriveAccount> accounts)
    {
        var state = new KnownFolderState { Name = name };
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return state;
        }

        state.Path = ExpandEnvironment(rawValue, environment);
        // The first account whose folder contains the path wins, labelled by email or, failing
        // that, by key name.
        foreach (var account in accounts)
        {
            if (account.UserFolder is not null && IsUnder(state.Path, account.UserFolder))
            {
                state.BackedUpToOneDrive = true;
                state.OneDriveAccount = account.UserEmail ?? account.Key;
                break;
            }
        }
        return state;
    }

    /// <summary>
    /// Replaces %NAME% tokens using a case-insensitive lookup. With USERPROFILE = C:\Users\a,
    /// "%USERPROFILE%\Desktop" becomes "C:\Users\a\Desktop". Unknown names stay verbatim with their
    /// percent signs, and a lone trailing % is copied as is.
    /// </summary>
    public static string ExpandEnvironment(string value, IReadOnlyDictionary<string, string> environment)
    {
        var output = new System.Text.StringBuilder();
        var index = 0;
        while (index < value.Length)
        {
            var start = value.IndexOf('%', index);
            if (start < 0)
            {
                output.Append(value, index, value.Length - index);
                break;
            }
            var end = value.IndexOf('%', start + 1);
            if (end < 0)
            {
                output.Append(value, index, value.Length - index);
                break;
            }
            output.Append(value, index, start - index);
            var name = value.Substring(start + 1, end - start - 1);
            var match = environment.FirstOrDefault(kv => kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (match.Key is not null)
            {
                output.Append(match.Value);
            }
            else
            {
                output.Append(value, start, end - start + 1);
            }
            // Scanning resumes after the closing %, so in "%A%B%" only A is a token and "B%" is
            // copied literally.
            index = end + 1;
        }
        return output.ToString();
    }

    /// <summary>
    /// Requires a backslash after the root, so C:\OneDriveX is not under C:\OneDrive. An empty or
    /// all-separator root never matches.
    /// </summary>
    public static bool IsUnder(string path, string root)
    {
        var normalizedPath = path.Replace('/', '\\').TrimEnd('\\');
        var normalizedRoot = root.Replace('/', '\\').TrimEnd('\\');
        if (normalizedRoot.Length == 0)
        {
            return false;
        }
        if (normalizedPath.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        return normalizedPath.StartsWith(normalizedRoot + "\\", StringComparison.OrdinalIgnoreCase);
    }

    private static string? LastSegment(string path)
    {
        var normalized = path.Replace('/', '\\').TrimEnd('\\');
        var index = normalized.LastIndexOf('\\');
        return index >= 0 ? normalized[(index + 1)..] : normalized;
    }

    /// <summary>
    /// Converts with the invariant culture, so a numeric registry value 1 becomes "1", which the
    /// IsFolderScope check relies on.
    /// </summary>
    private static string? Str(IReadOnlyDictionary<string, object?> values, string name) =>
        values.TryGetValue(name, out var value) && value is not null
            ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)
            : null;

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
}
