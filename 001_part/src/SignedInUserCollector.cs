using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using TaldaDor.Core.Collection;
using TaldaDor.Core.Model;

/// <summary>The account the tool runs as, and the user profiles on this PC.</summary>
internal static class SignedInUserCollector
{
    private const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
    private const string LinkedAccountsKey = @"Software\Microsoft\IdentityCRL\UserExtendedProperties";
    /// <summary>
    /// These are EXTENDED_NAME_FORMAT values for GetUserNameEx: 3 is the display name and 8 the
    /// user principal name.
    /// </summary>
    private const int NameDisplay = 3;
    private const int NameUserPrincipal = 8;
    /// <summary>SYSTEM, LocalService and NetworkService: profiles every PC has, of no person.</summary>
    private static readonly HashSet<string> ServiceSids = new(StringComparer.OrdinalIgnoreCase) { "S-1-5-18", "S-1-5-19", "S-1-5-20" };

    public static SignedInUserSection Collect(Snapshot s)
    {
        RunContextInfo rc = s.RunContext;
        SignedInUserSection user = new()
        {
            UserName = rc.ProcessUser,
            Sid = rc.ProcessUserSid,
            FullName = UserNameEx(NameDisplay),
            UserPrincipalName = UserNameEx(NameUserPrincipal),
            IsLocalAdmin = rc.IsLocalAdmin
        };
        bool linked;
        using (RegistryKey? accounts = Reg.Open(RegistryHive.CurrentUser, LinkedAccountsKey))
            linked = accounts?.SubKeyCount > 0;
        // A null process user is split as an empty name.
        string? authority = AccountTypeClassifier.SplitAccountName(rc.ProcessUser ?? "").Domain;
        user.AccountType = AccountTypeClassifier.Classify(rc.ProcessUserSid, authority, Environment.MachineName, linked);

        using RegistryKey? profiles = Reg.Open(RegistryHive.LocalMachine, ProfileListKey);
        foreach (var (sid, profile) in Reg.SubKeys(profiles))
        {
            using (profile)
            {
                // A profile with no ProfileImagePath string is skipped as well as the service
                // accounts.
                if (ServiceSids.Contains(sid) || profile.GetValue("ProfileImagePath") is not string path)
                    continue;
                bool loaded;
                // Another account's loaded hive is there, but refuses to be read.
                try { using RegistryKey? hive = Registry.Users.OpenSubKey(sid); loaded = hive != null; }
                catch (System.Security.SecurityException) { loaded = true; }
                user.Profiles.Add(new UserProfileInfo
                {
                    Sid = sid,
                    AccountName = Path.GetFileName(path.TrimEnd('\\')),
                    Path = path,
                    LastUsed = LoadTime(profile),
                    Loaded = loaded,
                    IsCurrentUser = string.Equals(sid, rc.ProcessUserSid, StringComparison.OrdinalIgnoreCase)
                });
            }
        }
        return user;
    }

    /// <summary>The profile's last load, a FILETIME split over two DWORDs.</summary>
    private static DateTimeOffset? LoadTime(RegistryKey profile)
    {
        // If either half is missing, or isn't stored as a DWORD, there is no time.
        if (profile.GetValue("LocalProfileLoadTimeHigh") is not int high || profile.GetValue("LocalProfileLoadTimeLow") is not int low)
            return null;
        // Both halves go through uint so a low half with its top bit set isn't sign-extended over
        // the high half. For example high 1 and low -1 give 0x1FFFFFFFF.
        return DateTimeOffset.FromFileTime(((long)(uint)high << 32) | (uint)low);
    }

    private static string? UserNameEx(int format)
    {
        // Size is counted in characters both ways. A name longer than 256 makes the call fail and
        // gives null.
        StringBuilder name = new(256);
        uint size = (uint)name.Capacity;
        // A call that succeeds with an empty name also counts as not read.
        try { return GetUserNameEx(format, name, ref size) && name.Length > 0 ? name.ToString() : null; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    [DllImport("secur32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool GetUserNameEx(int nameFormat, StringBuilder userName, ref uint size);
}
