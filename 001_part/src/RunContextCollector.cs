using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;
using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

/// <summary>Who the tool runs as, and who is signed in at the PC.</summary>
internal static class RunContextCollector
{
    private const string LogonUiKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
    private const string AdministratorsSid = "S-1-5-32-544";

    public static RunContextInfo Read()
    {
        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        RunContextInfo rc = new()
        {
            ProcessUser = Environment.UserDomainName + "\\" + Environment.UserName,
            ProcessUserSid = Try(() => identity.User?.Value),
            IsSystem = identity.IsSystem,
            IsElevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator),
            InteractiveUser = Reg.String(RegistryHive.LocalMachine, LogonUiKey, "LastLoggedOnUser"),
            InteractiveUserSid = Reg.String(RegistryHive.LocalMachine, LogonUiKey, "LastLoggedOnUserSID"),
            SessionId = Process.GetCurrentProcess().SessionId
        };
        rc.IsLocalAdmin = rc.IsElevated || Try(() => identity.Groups?.Any(g => g.Value == AdministratorsSid)) == true;
        rc.UserContext = RunContextResolver.ResolveContext(ItemScope.User, rc.InteractiveUserSid, rc.ProcessUserSid, rc.IsSystem);
        return rc;
    }

    /// <summary>A fact this platform can't give (Mono has no token SID or groups) is a fact not read.</summary>
    private static T? Try<T>(Func<T?> read)
    {
        try { return read(); }
        catch (NotImplementedException) { return default; }
    }
}
