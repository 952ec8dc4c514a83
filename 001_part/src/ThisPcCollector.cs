using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using TaldaDor.Core.Model;

/// <summary>The PC itself: make, model, Windows, processor, memory, graphics, disks and volumes.</summary>
internal static class ThisPcCollector
{
    private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";
    /// <summary>
    /// Only processor 0's name is read. LogicalProcessors comes from the runtime instead.
    /// </summary>
    private const string ProcessorKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
    private const string WindowsKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
    /// <summary>
    /// The Display adapter device class. Subkeys without a DriverDesc string are skipped, so only
    /// adapter entries are listed.
    /// </summary>
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
    /// <summary>
    /// Each disk's device instance path is stored as a value named "0", "1" and so on, below Count.
    /// </summary>
    private const string DiskEnumKey = @"SYSTEM\CurrentControlSet\Services\disk\Enum";
    private const string ProductOptionsKey = @"SYSTEM\CurrentControlSet\Control\ProductOptions";

    /// <summary>Windows' ProductType: WinNT on a workstation, ServerNT or LanmanNT on a server.</summary>
    public static string? ProductType() => Reg.String(RegistryHive.LocalMachine, ProductOptionsKey, "ProductType");

    public static ThisPcSection Collect(Snapshot s)
    {
        const RegistryHive lm = RegistryHive.LocalMachine;
        // LastBoot is now minus the Stopwatch count in seconds. For example a count of 3600 ×
        // Frequency gives one hour ago.
        ThisPcSection pc = new()
        {
            ComputerName = Environment.MachineName,
            DnsHostName = DnsHostName(),
            Manufacturer = Reg.String(lm, BiosKey, "SystemManufacturer"),
            Model = Reg.String(lm, BiosKey, "SystemProductName"),
            BiosVersion = Reg.String(lm, BiosKey, "BIOSVersion"),
            Processor = Reg.String(lm, ProcessorKey, "ProcessorNameString")?.Trim(),
            LogicalProcessors = Environment.ProcessorCount,
            MemoryBytes = MemoryBytes(),
            OsName = Reg.String(lm, WindowsKey, "ProductName"),
            OsDisplayVersion = Reg.String(lm, WindowsKey, "DisplayVersion"),
            OsBuild = Reg.String(lm, WindowsKey, "CurrentBuild"),
            OsArchitecture = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit",
            LastBoot = DateTimeOffset.UtcNow - TimeSpan.FromSeconds(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency)
        };
        // InstallDate is a DWORD of Unix seconds read back as a signed int. The uint cast keeps
        // large values positive, so -1 becomes 4294967295.
        if (Reg.Value(lm, WindowsKey, "InstallDate") is int installed)
            pc.OsInstallDate = DateTimeOffset.FromUnixTimeSeconds((uint)installed);

        using (RegistryKey? adapters = Reg.Open(lm, DisplayClassKey))
        {
            foreach (var (_, adapter) in Reg.SubKeys(adapters))
            {
                using (adapter)
                    if (adapter.GetValue("DriverDesc") is string name)
                        pc.Graphics.Add(name);
            }
        }

        using (RegistryKey? disks = Reg.Open(lm, DiskEnumKey))
        {
            // A missing key or Count gives zero, so the loop never runs against a null key.
            int count = disks?.GetValue("Count") is int n ? n : 0;
            for (int i = 0; i < count; i++)
            {
                if (disks!.GetValue(i.ToString()) is string instance)
                    pc.Disks.Add(new DiskInfo { Model = Reg.String(lm, @"SYSTEM\CurrentControlSet\Enum\" + instance, "FriendlyName") ?? instance });
            }
        }

        // Only ready fixed drives are listed, because reading the label or size of a drive that
        // isn't ready throws.
        foreach (DriveInfo drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
        {
            // Letter drops the trailing backslash, so "C:\" becomes "C:".
            pc.Volumes.Add(new VolumeInfo
            {
                Letter = drive.Name.TrimEnd('\\'),
                Label = drive.VolumeLabel,
                FileSystem = drive.DriveFormat,
                SizeBytes = drive.TotalSize,
                FreeBytes = drive.AvailableFreeSpace
            });
        }
        return pc;
    }

    private static string? DnsHostName()
    {
        // A failed lookup gives null instead of failing the whole section.
        try { return Dns.GetHostEntry(Dns.GetHostName()).HostName; }
        catch (SocketException) { return null; }
    }

    private static long? MemoryBytes()
    {
        // Length must hold the struct's size before the call, or GlobalMemoryStatusEx fails.
        MemoryStatusEx status = new() { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        try { return GlobalMemoryStatusEx(ref status) ? (long)status.TotalPhys : null; }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    /// <summary>
    /// Field order and widths must mirror MEMORYSTATUSEX exactly. Reordering or resizing any field
    /// breaks the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
}
