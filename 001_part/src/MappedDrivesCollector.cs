using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

/// <summary>Network drives: those connected in this session and those saved to reconnect at sign-in.</summary>
internal static class MappedDrivesCollector
{
    public static MappedDrivesSection Collect(Snapshot s)
    {
        // DriveInfo names look like "Z:\"; WNetGetConnection wants "Z:", hence the TrimEnd.
        List<SessionDriveRaw> session = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Network)
            .Select(d => new SessionDriveRaw(d.Name, RemotePath(d.Name.TrimEnd('\\')), d.IsReady, null))
            .ToList();
        List<SavedDriveRaw> saved = new();
        using (RegistryKey? network = Reg.Open(RegistryHive.CurrentUser, "Network"))
        {
            // The subkeys of HKCU\Network are the drive letters themselves, for example "Z".
            foreach (var (letter, drive) in Reg.SubKeys(network))
            {
                using (drive)
                    saved.Add(new SavedDriveRaw(letter, drive.GetValue("RemotePath") as string, drive.GetValue("UserName") as string));
            }
        }

        MappedDrivesSection section = new() { Drives = MappedDriveMerger.Merge(session, saved) };
        // An elevated process of the same user may not see the drives of the normal session, so
        // the list can be short.
        if (s.RunContext.SameUserElevated)
            section.MarkPartial(MappedDriveMerger.ElevatedReason);
        return section;
    }

    private static string? RemotePath(string localName)
    {
        StringBuilder remote = new(512);
        // The size is in characters and passed by ref, starting at the buffer's capacity of 512.
        int size = remote.Capacity;
        try { return WNetGetConnection(localName, remote, ref size) == 0 ? remote.ToString() : null; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);
}
