using System.Text.Json;
using TaldaDor.Core.Model;

namespace TaldaDor.Core.Parsing;

/// <summary>
/// Pure turning-raw-facts-into-account-lists for the two Outlook clients. No registry and
/// no filesystem inside: the service's collectors read that raw, and everything here runs
/// on a machine with neither Outlook installed.
/// </summary>
public static class OutlookParser
{
    /// <summary>The container under each profile's Account Manager that lists its accounts.</summary>
    public const string AccountsContainerKey = "9375CFF0413111d3B88A00104B2A6676";

    /// <summary>Package family name of Outlook (new).</summary>
    public const string NewOutlookPackageFamily = "Microsoft.OutlookForWindows_8wekyb3d8bbwe";

    /// <summary>Leading part of every Outlook (new) package full name.</summary>
    public const string NewOutlookPackagePrefix = "Microsoft.OutlookForWindows_";

    /// <summary>The value in each account subfolder that names the account's service.</summary>
    public const string ServiceNameValue = "Service Name";

    /// <summary>
    /// Builds one <see cref="OutlookAccount"/> from a single <c>000000xx</c> account
    /// subfolder, and returns null for services that are not mail accounts at all:
    /// address books and local data-file stores.
    ///
    /// <para>
    /// <b>Server kind is decided by which server value is present, not by Service Name.</b>
    /// An account with an "IMAP Server" value is IMAP, one with a "POP3 Server" value is POP3;
    /// everything else falls back to what Service Name says.
    /// </para>
    /// </summary>
    public static OutlookAccount? MapClassicAccount(ClassicAccountEntry entry)
    {
        var service = Value(entry.Values, ServiceNameValue);
        // Address books and data-file stores end here, before any server value is looked at, so a
        // store that happens to carry a server value is still dropped.
        if (service is not null && NonMailServices.Contains(service)) return null;

        // Kind from the server value, not the name - see above.
        string? imap = Value(entry.Values, "IMAP Server");
        string? pop = Value(entry.Values, "POP3 Server");
        // IMAP wins when both server values are present; with neither, Service Name decides, and a
        // null or blank name gives "Unknown".
        string kind = imap is not null ? "IMAP" : pop is not null ? "POP3" : ClassicKind(service);
        // Exchange and vendor kinds get no server, because only the IMAP and POP3 values are read
        // as a host.
        string? server = kind switch { "IMAP" => imap, "POP3" => pop, _ => null };

        string? name = Value(entry.Values, "Account Name");
        // Account Name stands in for the address only when it looks like one, so a name such as
        // "Work Mail" never becomes an email.
        string? email = Value(entry.Values, "Email") ?? (LooksLikeAddress(name) ? name : null);
        // Display Name falls back to Account Name, which is then dropped below when it equals the
        // address, so the report doesn't show the address twice.
        string? display = Value(entry.Values, "Display Name") ?? name;
        return new OutlookAccount
        {
            Client = "classic",
            Kind = kind,
            EmailAddress = email,
            DisplayName = string.Equals(display, email, StringComparison.OrdinalIgnoreCase) ? null : display,
            ProfileName = entry.ProfileName,
            Server = server,
        };
    }

    /// <summary>
    /// Service Name is "MSEMS" (Exchange), "IMAP4"/"IMAP"/"INTERSTOR", "POP3"/"POP", or a
    /// vendor's own name for anything else.
    /// </summary>
    public static string ClassicKind(string? serviceName) => serviceName?.Trim().ToUpperInvariant() switch
    {
        "MSEMS" => "Exchange",
        "IMAP4" or "IMAP" or "INTERSTOR" => "IMAP",
        "POP3" or "POP" => "POP3",
        null or "" => "Unknown",
        _ => serviceName.Trim(),
    };

    /// <summary>
    /// Outlook (new)'s <c>Accounts</c> entries carry the server's own family name as the
    /// type. Office mail is "Office365" vs "Exchange" - the distinction an on-prem move or a
    /// tenant migration asks about.
    /// </summary>
    public static string NewOutlookKind(string? accountType) => accountType?.Trim().ToUpperInvariant() switch
    {
        "OFFICE365" or "M365" => "Microsoft 365",
        "EXCHANGE" or "ONPREMEXCHANGE" => "Exchange",
        "OUTLOOK" or "HOTMAIL" or "MSA" or "LIVE" => "Outlook.com",
        "GOOGLE" or "GMAIL" => "Google",
        "YAHOO" => "Yahoo",
        "ICLOUD" => "iCloud",
        "IMAP" => "IMAP",
        "POP3" or "POP" => "POP3",
        null or "" => "Unknown",
        _ => accountType.Trim(),
    };

    /// <summary>
    /// The version out of a package full name ("Microsoft.OutlookForWindows_1.2024.1210.1_x64_8wekyb3d8bbwe").
    /// </summary>
    public static string? PackageVersion(string? packageFullName)
    {
        if (string.IsNullOrEmpty(packageFullName)) return null;
        // Full names run name_version_arch_publisher, so the version is always the second "_"
        // part, e.g. "1.2024.1210.1".
        var parts = packageFullName.Split('_');
        if (parts.Length < 2) return null;
        string version = parts[1];
        // Anything but digits and dots, such as a missing or odd version part, returns null rather
        // than a partly-read version.
        return version.Length > 0 && version.All(c => char.IsAsciiDigit(c) || c == '.') ? version : null;
    }

    /// <summary>The values read from each classic account subfolder.</summary>
    public static readonly IReadOnlyList<string> AccountValueNames =
    [
        "Service Name", "Account Name", "Display Name", "Email",
        "IMAP Server", "POP3 Server", "SMTP Server",
    ];

    /// <summary>
    /// Service names that are present in many mail profiles but are not mail accounts:
    /// address books and the personal data-file stores.
    /// </summary>
    static readonly HashSet<string> NonMailServices = new(StringComparer.OrdinalIgnoreCase)
    {
        "CONTAB", "EMABLT", "MSPST MS", "MSUPST MS", "MSSPST MS",
    };

    /// <summary>
    /// Outlook (new)'s on-disk preference file keeps the accounts list in
    /// <c>AccountLocalBackup</c>, as JSON. The shape varies a little between builds, so this
    /// searches for the first array of account-shaped objects rather than naming one field.
    /// </summary>
    public static List<OutlookAccount> ParseNewOutlookAccounts(string? userSettingsJson) =>
        ParseNewOutlookAccounts(userSettingsJson, out _);

    /// <summary>
    /// As <see cref="ParseNewOutlookAccounts(string?)"/>, and reports through
    /// <paramref name="parseFailed"/> when the file couldn't be read as JSON at all, or
    /// its structure looks like nothing known.
    /// </summary>
    static List<OutlookAccount> ParseNewOutlookAccounts(string? userSettingsJson, out bool parseFailed)
    {
        parseFailed = false;
        // A missing or blank file is not a parse failure; it just lists no accounts.
        if (string.IsNullOrWhiteSpace(userSettingsJson)) return [];
        JsonDocument doc;
        try { doc = JsonDocument.Parse(userSettingsJson); }
        catch (JsonException)
        {
            parseFailed = true;
            return [];
        }
        // The document is disposed on every return below, and each returned account holds only
        // copied strings, not elements of it.
        using (doc)
        {
            var root = doc.RootElement;
            // The known account list wins before the generic recursive sweep, which
            // can latch onto an unrelated array first.
            var backup = FromAccountBackup(root);
            // The backup list wins over the identity map because it carries type and display name;
            // the map gives only addresses.
            if (backup.Count > 0) return backup;

            var fromIdentityMap = FromIdentityMap(root);
            if (fromIdentityMap.Count > 0) return fromIdentityMap;

            var found = FindAccounts(root);
            // Only the final sweep can flag a failure; an empty backup list or identity map alone
            // does not.
            parseFailed = found is null;
            return found ?? [];
        }
    }

    /// <summary>
    /// The accounts listed under the preference file's <c>AccountLocalBackup</c> entry,
    /// searched only below that entry.
    /// </summary>
    static List<OutlookAccount> FromAccountBackup(JsonElement root) =>
        Child(root, "AccountLocalBackup") is { } list ? FindAccounts(list) ?? [] : [];

    /// <summary>
    /// First array anywhere under <paramref name="node"/> whose elements look like accounts,
    /// depth-first in document order.
    /// </summary>
    static List<OutlookAccount>? FindAccounts(JsonElement node, int depth = 0)
    {
        // The depth cap bounds both nesting and JSON-inside-string re-parsing, so a deep or
        // self-nesting value can't recurse without limit.
        if (depth > 4) return null;
        switch (node.ValueKind)
        {
            case JsonValueKind.Array:
                var here = MapBackupEntries(node);
                // An array with no account-shaped entries returns null, not empty, so the search
                // moves on to the next property instead of stopping.
                return here.Count > 0 ? here : null;

            case JsonValueKind.String:
                // Some of these values are themselves a JSON document, held as a string.
                string? text = Text(node);
                // The first-character check skips parsing ordinary strings; text is never empty
                // here, since Text returns null for blank strings.
                if (text is null || (text[0] != '[' && text[0] != '{')) return null;
                try
                {
                    using var nested = JsonDocument.Parse(text);
                    // The nested result holds no elements of this document, so disposing it on
                    // return is fine.
                    return FindAccounts(nested.RootElement, depth + 1);
                }
                catch (JsonException) { return null; }

            case JsonValueKind.Object:
                // An "accounts" property is tried before the other keys; if it holds nothing
                // account-shaped, every property is searched in turn.
                if (Child(node, "accounts") is { } under)
                {
                    var fromAccounts = FindAccounts(under, depth + 1);
                    // A null result from "accounts" falls through, so "accounts" may be searched a
                    // second time in the loop below.
                    if (fromAccounts is not null) return fromAccounts;
                }
                foreach (var property in node.EnumerateObject())
                {
                    var found = FindAccounts(property.Value, depth + 1);
                    if (found is not null) return found;
                }
                return null;

            default:
                return null;
        }
    }

    /// <summary>Account-shaped elements only; one carrying no address is noise.</summary>
    static List<OutlookAccount> MapBackupEntries(JsonElement array)
    {
        var accounts = new List<OutlookAccount>();
        foreach (var element in array.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object) continue;
            // The first of these names present wins, in the order given; "userIdentity" is tried
            // only when none of them holds text.
            string? email = Text(Child(element, "emailAddress", "email", "smtpAddress"))
                ?? Text(Child(element, "userIdentity"));
            // An entry with no address is skipped even when it carries a type or name.
            if (email is null) continue;
            string? display = Text(Child(element, "accountDescription", "displayName"));
            accounts.Add(new OutlookAccount
            {
                Client = "new",
                Kind = NewOutlookKind(Text(Child(element, "accountType", "type", "protocol"))),
                EmailAddress = email,
                DisplayName = string.Equals(display, email, StringComparison.OrdinalIgnoreCase) ? null : display,
            });
        }
        return accounts;
    }

    /// <summary>
    /// Identity name → type code, off the preference file's <c>Identities</c> section:
    /// <c>IdentityMap</c> maps each identity to an index, and <c>IdentityProperties</c>
    /// holds the type code under property <c>"1"</c> at that index.
    /// </summary>
    static Dictionary<string, string> IdentityCodes(JsonElement root)
    {
        var codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var identities = Child(root, "Identities");
        var map = Child(identities, "IdentityMap");
        var properties = Child(identities, "IdentityProperties");
        if (map is not { ValueKind: JsonValueKind.Object } || properties is not { ValueKind: JsonValueKind.Object })
            return codes;
        foreach (var entry in map.Value.EnumerateObject())
        {
            // Text also accepts a number, so a numeric index becomes its raw text and still
            // matches the property name.
            string? index = Text(entry.Value); // alpha index is stored as a string, not a number
            if (index is null) continue;
            string? typeId = Text(Child(Child(properties, index), "1"));
            // A later duplicate identity overwrites an earlier one, as the dictionary ignores
            // case.
            if (typeId is not null) codes[entry.Name] = typeId;
        }
        return codes;
    }

    /// <summary>See <see cref="IdentityCodes"/> - only ever called with a code already known.</summary>
    static string IdentityKind(string code) => code switch
    {
        "1" => "Microsoft 365",
        "3" => "Google",
        "8" => "IMAP",
        "10" => "POP3",
        _ => "Unknown",
    };

    /// <summary>
    /// Account email addresses from the preference file's <c>IdentityMap</c>: one account per
    /// non-blank key, the key being the address.
    /// </summary>
    static List<OutlookAccount> FromIdentityMap(JsonElement root)
    {
        var map = Child(Child(root, "Identities"), "IdentityMap");
        if (map is not { ValueKind: JsonValueKind.Object }) return [];
        // The kind comes from the identity's type code, when one is recorded; the map carries no
        // display name.
        var codes = IdentityCodes(root);
        return map.Value.EnumerateObject()
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .Select(p => new OutlookAccount
            {
                Client = "new",
                Kind = codes.TryGetValue(p.Name, out string? code) ? IdentityKind(code) : "Unknown",
                EmailAddress = p.Name,
            })
            .ToList();
    }

    /// <summary>
    /// Folds the facts of both clients into what the report shows: the Classic accounts
    /// followed by the Outlook (new) accounts, and which client is the default.
    /// </summary>
    public static void Apply(OutlookSection section, ClassicOutlookFacts classic, NewOutlookFacts newOutlook)
    {
        var fromClassic = classic.Accounts.Select(MapClassicAccount).OfType<OutlookAccount>().ToList();
        var fromNewFile = ParseNewOutlookAccounts(newOutlook.UserSettingsJson, out bool parseFailed);
        // A parse failure and an unreadable file are reported separately; a present but unreadable
        // file gives null JSON, which is never a parse failure.
        if (parseFailed)
            section.MarkPartial("Outlook (new) is signed in, but this version couldn't read its account list - the accounts below may be incomplete");
        else if (newOutlook.SettingsFilePresent && newOutlook.UserSettingsJson is null)
            // The file is there but its content couldn't be read.
            section.MarkPartial("couldn't open Outlook (new)'s settings file, so its accounts aren't listed");

        section.Classic = new OutlookClientInfo
        {
            Installed = classic.Installed,
            Configured = fromClassic.Count > 0,
            Version = classic.Version,
            AccountCount = fromClassic.Count,
            DefaultProfile = classic.DefaultProfile,
        };
        section.New = new OutlookClientInfo
        {
            // An account in the settings file counts as installed on its own.
            Installed = newOutlook.Installed || fromNewFile.Count > 0,
            Configured = fromNewFile.Count > 0,
            Version = PackageVersion(newOutlook.PackageFullName),
            AccountCount = fromNewFile.Count,
        };

        section.Accounts = [.. fromClassic, .. fromNewFile];
        section.Configured = section.Classic.Configured || section.New.Configured;
        // DefaultClient reads the Configured flags just set above, so it must run after both
        // client infos are built.
        section.DefaultClient = DefaultClient(classic.UseNewOutlook, section.Classic, section.New);
    }

    /// <summary>Which client opens mailto links, from the setting that records it or else from which one is configured.</summary>
    static string? DefaultClient(int? useNewOutlook, OutlookClientInfo classic, OutlookClientInfo newOutlook) =>
        useNewOutlook switch
        {
            0 when classic.Installed => "classic",
            1 => "new",
            _ when newOutlook.Configured && !classic.Configured => "new",
            _ when classic.Configured && !newOutlook.Configured => "classic",
            _ => null, // both or neither configured
        };

    /// <summary>
    /// Classic's Account Name is often the address itself: it counts as one when it holds an
    /// "@" and no space.
    /// </summary>
    static bool LooksLikeAddress(string? value) => value is not null && value.Contains('@', StringComparison.Ordinal)
        && !value.Contains(' ', StringComparison.Ordinal);

    static string? Value(IReadOnlyDictionary<string, string> values, string name) =>
        values.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

    static JsonElement? Child(JsonElement? parent, params string[] names)
    {
        // A null parent or non-object gives null, so chained Child calls over missing sections
        // just yield null.
        if (parent is not { ValueKind: JsonValueKind.Object } obj) return null;
        foreach (var name in names)
            if (obj.TryGetProperty(name, out var v)) return v;
        // A different capitalisation is still the same property.
        foreach (var property in obj.EnumerateObject())
            if (names.Any(n => string.Equals(property.Name, n, StringComparison.OrdinalIgnoreCase))) return property.Value;
        return null;
    }

    static string? Text(JsonElement? element) => element switch
    {
        { ValueKind: JsonValueKind.String } s when !string.IsNullOrWhiteSpace(s.GetString()) => s.GetString()!.Trim(),
        { ValueKind: JsonValueKind.Number } n => n.GetRawText(),
        _ => null,
    };
}
