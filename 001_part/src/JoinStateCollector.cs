using System.Runtime.InteropServices;
using Microsoft.Win32;
using TaldaDor.Core.Collection;
using TaldaDor.Core.Model;

/// <summary>How the PC is joined: domain or workgroup, and any Microsoft Entra link.</summary>
internal static class JoinStateCollector
{
    private const string DeviceJoinKey = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo";
    /// <summary>
    /// The trailing backslash lets the tenant id be appended directly.
    /// </summary>
    private const string TenantInfoKey = @"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\TenantInfo\";
    private const string WorkplaceJoinKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\WorkplaceJoin\JoinInfo";

    public static JoinStateSection Collect(Snapshot s)
    {
        var (status, name) = NetJoin();
        AadJoinKind kind = AadJoinKind.None;
        string? tenantId = null, userEmail = null;
        // Device join is checked first and the first hit ends the loop, so a device join hides any
        // workplace join.
        foreach (var (hive, path, joinKind) in new[]
        {
            (RegistryHive.LocalMachine, DeviceJoinKey, AadJoinKind.Device),
            (RegistryHive.CurrentUser, WorkplaceJoinKey, AadJoinKind.Workplace)
        })
        {
            using RegistryKey? joins = Reg.Open(hive, path);
            // Only the first subkey is read; with none, the tuple is (null, null) and the next key
            // is tried.
            var (_, join) = Reg.SubKeys(joins).FirstOrDefault();
            if (join == null)
                continue;
            using (join)
            {
                kind = joinKind;
                tenantId = join.GetValue("TenantId") as string;
                userEmail = join.GetValue("UserEmail") as string;
            }
            break;
        }
        // The tenant's display name is looked up only when a tenant id was found.
        string? tenantName = tenantId == null ? null : Reg.String(RegistryHive.LocalMachine, TenantInfoKey + tenantId, "DisplayName");

        JoinStateSection section = new();
        JoinStateClassifier.Apply(new JoinRaw(status, name, kind, tenantId, tenantName, userEmail), section);
        return section;
    }

    private static (NetJoinStatus Status, string? Name) NetJoin()
    {
        try
        {
            // A nonzero return is a failure and is reported as Unknown with no name.
            if (NetGetJoinInformation(null, out IntPtr buffer, out NetJoinStatus status) != 0)
                return (NetJoinStatus.Unknown, null);
            string? name = Marshal.PtrToStringUni(buffer);
            // The buffer belongs to netapi32 and must be freed with NetApiBufferFree once the
            // string has been copied out.
            NetApiBufferFree(buffer);
            return (status, name);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return (NetJoinStatus.Unknown, null);
        }
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out IntPtr name, out NetJoinStatus status);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(IntPtr buffer);
}
