using System.Text.Json;
using TaldaDor.Core.Model;

namespace TaldaDor.Core.Parsing;

/// <summary>
/// Reads Chrome and Edge profile settings into <see cref="BrowserProfile"/> records, from the file
/// texts an <see cref="IBrowserUserData"/> hands over.
/// </summary>
/// <remarks>
/// What is taken is the profile list, the account address and name, and the sync flags. The
/// cookies, tokens and history the settings files sit beside are not read.
/// </remarks>
public static class BrowserProfileParser
{
    /// <summary>Browser names as they appear in <see cref="BrowserProfile.Browser"/>.</summary>
    public const string Chrome = "Chrome";
    public const string Edge = "Edge";

    public static readonly IReadOnlyList<(string Browser, string Relative)> Browsers
        = [(Chrome, @"Google\Chrome\User Data"), (Edge, @"Microsoft\Edge\User Data")];

    /// <summary>The largest settings file that is read.</summary>
    public const long MaxFileBytes = 32L * 1024 * 1024;

    public const string LocalStateFile = "Local State";
    public const string PreferencesFile = "Preferences";
    public const string BookmarksFile = "Bookmarks";

    /// <summary>A consent or setup flag is set and no authentication fault is recorded.</summary>
    public const string LikelyOn = "likely_on";
    /// <summary>Consent is recorded as not given and no flag says sync was set up.</summary>
    public const string LikelyOff = "likely_off";
    /// <summary>Recorded as running, with an authentication fault left in the cache.</summary>
    public const string LikelyPaused = "likely_paused";
    /// <summary>No signed-in account in this profile — the folder exists, the account does not.</summary>
    public const string NotSignedIn = "not_signed_in";
    /// <summary>Could not be determined from the data present.</summary>
    public const string Unknown = "unknown";

    /// <summary>
    /// One profile as <c>Local State</c> lists it. <paramref name="Directory"/> is the folder name
    /// under <c>User Data</c> and is the identity; the account fields are only what the profile
    /// itself recorded about the account signed in when it was last opened.
    /// </summary>
    public sealed record ProfileEntry(
        string Directory,
        string? Name = null,
        string? UserName = null,
        string? GaiaName = null,
        bool? IsConsentedPrimaryAccount = null);

    /// <summary>Adds one browser's section entry and, when its <c>User Data</c> folder exists, one profile entry per profile found.</summary>
    public static void AddBrowser(BrowsersSection section, string browser, IBrowserUserData files)
    {
        // The section entry is added even when the folder is missing, so the report shows which
        // browsers were looked for and not found.
        section.UserDataFolders.Add(new BrowserUserData { Browser = browser, Found = files.Exists });
        if (!files.Exists)
            return;

        // A missing Local State is not flagged as partial; only a file that exists but has no text
        // or fails to parse marks the section.
        BrowserFile local = files.ReadLocalState();
        List<ProfileEntry>? entries = null;
        if (local.Exists)
        {
            if (local.Text is null || !TryParseLocalState(local.Text, out entries))
                section.MarkPartial($"couldn't read {browser}'s profile list ({local.Problem ?? "not valid JSON"}); profiles were found from folders instead");
        }
        // entries stays null when Local State is missing, unreadable, or has no
        // profile.info_cache, and all three start from an empty list.
        entries ??= [];

        // Folders name profiles too: when Local State is missing or unreadable they still name
        // the profiles that exist, with nothing recorded about accounts.
        foreach (string dir in files.DirectoriesWithPreferences().Where(IsProfileDirectory))
            if (!entries.Any(e => e.Directory.Equals(dir, StringComparison.OrdinalIgnoreCase)))
                entries.Add(new ProfileEntry(dir));

        // SortKey alone would tie "Profile 01" with "Profile 1", and every name in group 2; the
        // ordinal pass keeps the order stable.
        foreach (ProfileEntry entry in entries
            .OrderBy(e => SortKey(e.Directory))        // Default first, then Profile 1..n numerically
            .ThenBy(e => e.Directory, StringComparer.OrdinalIgnoreCase))
        {
            BrowserFile prefs = files.ReadPreferences(entry.Directory);
            // A profile is always added, even when its Preferences is unusable, with the reason
            // recorded in its evidence.
            BrowserProfile profile = BuildProfile(browser, entry, prefs, files.BookmarksFileExists(entry.Directory), out string? problem);
            section.Profiles.Add(profile);
            if (problem is not null)
                section.MarkPartial($"couldn't read the settings of {browser} profile \"{profile.Name ?? profile.Directory}\" ({problem})");
        }
    }

    /// <summary>
    /// The profile list Chrome keeps in <c>Local State</c>. Returns <c>false</c> when the text is
    /// not a JSON object at all.
    /// </summary>
    public static bool TryParseLocalState(string json, out List<ProfileEntry>? entries)
    {
        // entries is null on every early return; the caller treats that as an empty list.
        entries = null;
        using JsonDocument? doc = TryParse(json);
        if (doc is null)
            return false;

        // A valid object without profile.info_cache returns true with entries null, so no partial
        // flag is raised.
        if (Find(doc.RootElement, "profile", "info_cache") is not { ValueKind: JsonValueKind.Object } cache)
            return true;                                            // nothing to read, which is not an error

        entries = [];
        foreach (JsonProperty p in cache.EnumerateObject())
        {
            string name;
            // A property name that cannot be read is skipped rather than failing the whole list.
            try { name = p.Name; }
            catch (InvalidOperationException) { continue; }
            // The key becomes a folder name used to read files, so empty names, "." and "..", and
            // names holding a separator or colon are dropped.
            if (!IsSafeDirectoryName(name) || IsSkipped(name) || p.Value.ValueKind != JsonValueKind.Object)
                continue;

            JsonElement info = p.Value;
            entries.Add(new ProfileEntry(
                name,
                Str(info, "name"),
                Str(info, "user_name"),
                Str(info, "gaia_name"),
                Bool(info, "is_consented_primary_account")));
        }
        return true;
    }

    /// <summary>Directory names that describe a profile of this kind; <see cref="IsSkipped"/> still applies to them.</summary>
    public static bool IsProfileDirectory(string name) =>
        IsSafeDirectoryName(name)
        && !IsSkipped(name)
        && (name.Equals("Default", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase));

    /// <summary>Folders that look like profiles but are not a person's data: <c>System Profile</c> and <c>Guest Profile</c>.</summary>
    public static bool IsSkipped(string directory) =>
        directory.Equals("System Profile", StringComparison.OrdinalIgnoreCase)
        || directory.Equals("Guest Profile", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One profile from its already-read file texts. <paramref name="preferences"/> decides what
    /// unreadable sync data means: <c>unknown</c>, never off, because a profile whose file could
    /// not be read and one with sync switched off must not look the same.
    /// </summary>
    public static BrowserProfile BuildProfile(string browser, ProfileEntry entry, BrowserFile preferences, bool hasBookmarksFile, out string? problem)
    {
        var profile = new BrowserProfile
        {
            Browser = browser,
            Directory = entry.Directory,
            Name = Blank(entry.Name),
            HasBookmarksFile = hasBookmarksFile,
        };
        // A read failure reported by the file source takes precedence over a parse failure.
        problem = preferences.Problem;

        using JsonDocument? doc = preferences.Text is null ? null : TryParse(preferences.Text);
        if (preferences.Text is not null && doc is null)
            problem = "not valid JSON";
        // Once there is a problem, no Preferences value is used, but the Local State name and
        // account fields still fill the profile.
        JsonElement? root = (problem is null) ? doc?.RootElement : null;

        profile.Name ??= Blank(Str(root, "profile", "name"));

        // The signed-in account: the id Chrome recorded for its primary account, looked up in
        // account_info by its gaia id or its address. The key is spelled in two versions — both
        // are read.
        string? account = Blank(Str(root, "google", "services", "account_id")) ?? Blank(Str(root, "google", "services", "user_account_id"));
        string? gaia = null, fullName = null;
        if (account is not null && root is { } r)
        {
            // Without a matching account_info entry, the address falls back to Local State and
            // then to the old username setting.
            if (FindAccount(r, account) is { } kv)
            {
                gaia = Blank(Str(kv, "email"));
                fullName = Blank(Str(kv, "full_name"));
            }
        }

        // The older setting on its own: proof of a signed-in account, nothing more.
        string? username = Blank(Str(root, "google", "services", "username"));

        // Priority runs account_info address, then Local State user_name, then
        // google.services.username. SignedIn rests only on an address being found.
        profile.AccountEmail = gaia ?? Blank(entry.UserName) ?? username;
        profile.AccountName = fullName ?? Blank(entry.GaiaName);
        profile.SignedIn = profile.AccountEmail is not null;

        List<string> evidence = profile.SyncEvidence;

        if (problem is not null)
        {
            profile.SyncState = Unknown;
            evidence.Add($"Preferences file unusable: {problem}");
            return profile;
        }
        if (!profile.SignedIn)
        {
            profile.SyncState = NotSignedIn;
            evidence.Add("no signed-in account");
            return profile;
        }
        // Chrome with no Preferences file (neither text nor problem) and any non-Chrome browser
        // end here as unknown.
        if (browser != Chrome || root is not { } p)
        {
            profile.SyncState = Unknown;
            evidence.Add(browser == Chrome ? "no Preferences file" : $"{browser} sync settings are not read (key names not confirmed)");
            return profile;
        }

        // --- Sync settings, Chrome signed-in mode ----------------------------------
        bool? consented = Bool(p, "google", "services", "consented_to_sync");
        bool? primary = entry.IsConsentedPrimaryAccount;
        bool? setup = Bool(p, "sync", "has_setup_completed");
        string? trueGaia = Blank(Str(p, "google", "services", "syncing_gaia_id_migrated_to_signed_in"));
        // The migrated id counts only when no account id is recorded or it equals that id.
        bool migrated = trueGaia is not null && (account is null || trueGaia == account);

        if (consented is { } c) evidence.Add($"consented_to_sync={Lower(c)}");
        if (primary is { } t) evidence.Add($"is_consented_primary_account={Lower(t)}");
        if (setup is { } s) evidence.Add($"has_setup_completed={Lower(s)}");
        if (migrated) evidence.Add("was syncing, moved to signed-in mode by Chrome");

        // Any single true flag is enough, even if another flag reads false.
        if (consented == true || primary == true || setup == true)
        {
            // These say the account is signed in and has been told about sync, not that anything is
            // transferring, so the state is only "likely" on, or paused when an authentication
            // fault is cached.
            bool auth = Bool(p, "sync", "cached_persistent_auth_error") == true;
            if (auth) evidence.Add("cached_persistent_auth_error=true");
            profile.SyncState = auth ? LikelyPaused : LikelyOn;

            // Sync data types: keep_everything_synced covers all of them; otherwise each type's
            // own setting is read.
            bool? keep = Bool(p, "sync", "keep_everything_synced");
            if (keep is { } k) evidence.Add($"keep_everything_synced={Lower(k)}");
            // keep_everything_synced=true overrides the per-type setting. When it is false or
            // absent, the per-type value is used and may be null.
            profile.SyncPasswords = keep == true ? true : Bool(p, "sync", "passwords");
            profile.SyncBookmarks = keep == true ? true : Bool(p, "sync", "bookmarks");
            return profile;
        }

        if (migrated)
        {
            // The account was syncing before Chrome moved it to signed-in mode; whether it still
            // does is not recorded.
            profile.SyncState = Unknown;
            return profile;
        }

        // One explicit false from either consent flag gives likely_off. Everything else left over
        // is unknown.
        profile.SyncState = consented == false || primary == false ? LikelyOff : Unknown;
        // The address equals the old username here only when it came from that setting or matches
        // it exactly.
        if (profile.SyncState == Unknown && gaia is null && profile.AccountEmail == username)
            evidence.Add("only the old google.services.username setting");
        if (profile.SyncState == Unknown && (consented is null && primary is null))
            evidence.Add("no sync setting found");
        return profile;
    }

    /// <summary>Default first, then <c>Profile n</c> by its number, then everything else.</summary>
    private static (int Group, int Number) SortKey(string directory)
    {
        if (directory.Equals("Default", StringComparison.OrdinalIgnoreCase))
            return (0, 0);
        if (directory.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)
            && int.TryParse(directory.AsSpan(8), out int n))
            return (1, n);
        return (2, 0);
    }

    private static bool IsSafeDirectoryName(string name) =>
        name.Length > 0 && name != "." && name != ".." && name.IndexOfAny(['\\', '/', ':']) < 0;

    private static JsonDocument? TryParse(string json)
    {
        try
        {
            // Comments and trailing commas are tolerated. A root that is not an object is disposed
            // and treated like invalid JSON.
            var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
                return doc;
            doc.Dispose();
        }
        catch (JsonException) { /* not JSON */ }
        return null;
    }

    /// <summary>Follows a key path through nested objects, all names compared exactly — a differently-cased coincidence must never answer for the real key.</summary>
    private static JsonElement? Find(JsonElement element, params string[] path)
    {
        foreach (string key in path)
        {
            // TryGetProperty compares case-sensitively, and any non-object along the path ends the
            // walk with null.
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(key, out element))
                return null;
        }
        return element;
    }

    /// <summary>The first <c>account_info</c> entry whose gaia id or address is <paramref name="account"/>.</summary>
    private static JsonElement? FindAccount(JsonElement root, string account)
    {
        if (Find(root, "account_info") is not { ValueKind: JsonValueKind.Array } list)
            return null;
        foreach (JsonElement item in list.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object
                && (account.Equals(Str(item, "gaia"), StringComparison.Ordinal)
                    || account.Equals(Str(item, "email"), StringComparison.OrdinalIgnoreCase)))
                return item;
        }
        return null;
    }

    private static string? Str(JsonElement? element, params string[] path)
    {
        // A null element becomes default(JsonElement), whose Undefined kind makes Find return
        // null.
        if (Find(element ?? default, path) is not { ValueKind: JsonValueKind.String } v)
            return null;
        try { return v.GetString(); }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>A whitespace-only string is absence, not a value — asserted, not left to each reader.</summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private static bool? Bool(JsonElement? element, params string[] path)
    {
        return Find(element ?? default, path) is { } v
            ? v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
            : null;
    }

    /// <summary>
    /// Written out because bool.ToString gives "True" and "False"; evidence uses the JSON spelling.
    /// </summary>
    private static string Lower(bool value) => value ? "true" : "false";
}
