namespace TaldaDor.Core.Collection;

/// <summary>
/// Decides what kind of account a Windows logon name represents, from the SID and the account
/// authority returned by account resolution.
/// </summary>
public static class AccountTypeClassifier
{
    public const string Local = "Local";
    public const string MicrosoftAccount = "Microsoft account";
    public const string DomainAccount = "Domain";
    public const string EntraId = "Microsoft Entra ID";

    /// <summary>
    /// Classify from an account's SID and the authority <c>LookupAccountName</c> reports. An
    /// Entra SID or the <c>AzureAD</c> authority wins; a missing authority, or one equal to
    /// the computer name, is a local account, or a Microsoft account when one is linked.
    /// </summary>
    public static string Classify(
        string? sid,
        string? accountAuthority,
        string? computerName,
        bool linkedMicrosoftAccount)
    {
        // The S-1-12-1- prefix marks an Entra ID SID, so this test runs before the authority is
        // looked at.
        if (sid is not null && sid.StartsWith("S-1-12-1-", StringComparison.OrdinalIgnoreCase))
        {
            return EntraId;
        }
        if (string.Equals(accountAuthority, "AzureAD", StringComparison.OrdinalIgnoreCase))
        {
            return EntraId;
        }
        if (accountAuthority is null
            || string.Equals(accountAuthority, computerName, StringComparison.OrdinalIgnoreCase))
        {
            // An authority equal to the computer name means the account lives in the local SAM.
            return linkedMicrosoftAccount ? MicrosoftAccount : Local;
        }
        // Any other authority is a domain.
        return DomainAccount;
    }

    /// <summary>
    /// Split a <c>DOMAIN\user</c> logon name into its domain and user. A name without a
    /// backslash has no domain.
    /// </summary>
    public static (string? Domain, string User) SplitAccountName(string accountName)
    {
        // The backslash form is DOMAIN\user; anything after the first is the user itself.
        var slash = accountName.IndexOf('\\');
        if (slash >= 0)
        {
            return (accountName[..slash], accountName[(slash + 1)..]);
        }
        return (null, accountName);
    }
}
