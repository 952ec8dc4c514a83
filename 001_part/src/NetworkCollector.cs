using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

/// <summary>The PC's network adapters, their addresses, and the name of a connected Wi-Fi network.</summary>
internal static class NetworkCollector
{
    public static NetworkSection Collect(Snapshot s)
    {
        NetworkSection section = new();
        // netsh runs at most once, and only when a Wi-Fi adapter turns up.
        Dictionary<string, string>? ssids = null;
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            string type = nic.NetworkInterfaceType.ToString();
            string status = nic.OperationalStatus.ToString().ToLowerInvariant();
            IPInterfaceProperties ip = nic.GetIPProperties();
            // IPv4 is computed before the filter because Include needs to know whether any address
            // exists.
            List<string> ipv4 = Addresses(ip.UnicastAddresses.Select(a => a.Address), AddressFamily.InterNetwork);
            if (!NetworkPolicy.Include(type, status, nic.Name, nic.Description, ipv4.Count > 0))
                continue;

            // The MAC is formatted as hyphenated hex, for example "00-1A-2B-3C-4D-5E", or "" when
            // there are no bytes. Speed is in bits per second: 1_000_000_000 gives 1000 Mbps, and
            // zero or less gives null.
            NetworkAdapterInfo adapter = new()
            {
                Name = nic.Name,
                Description = nic.Description,
                Kind = NetworkPolicy.AdapterKind(type, nic.Description),
                Status = status,
                MacAddress = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
                SpeedMbps = nic.Speed > 0 ? nic.Speed / 1_000_000 : null,
                IPv4 = ipv4,
                IPv6 = Addresses(ip.UnicastAddresses.Select(a => a.Address), AddressFamily.InterNetworkV6),
                Gateways = Addresses(ip.GatewayAddresses.Select(g => g.Address), null),
                DnsServers = Addresses(ip.DnsAddresses, null),
                DhcpEnabled = DhcpEnabled(ip)
            };
            // This compares the Kind string that AdapterKind returns, so a change there changes
            // this match.
            if (adapter.Kind == "Wi-Fi")
            {
                ssids ??= WifiNames();
                // Lookup is by adapter name and ignores case.
                adapter.Ssid = ssids.TryGetValue(nic.Name, out string? ssid) ? ssid : null;
            }
            section.Adapters.Add(adapter);
        }
        NetworkPolicy.Evaluate(section);
        return section;
    }

    private static List<string> Addresses(IEnumerable<System.Net.IPAddress> addresses, AddressFamily? family) =>
        addresses.Where(a => family == null || a.AddressFamily == family).Select(a => a.ToString()).ToList();

    private static bool? DhcpEnabled(IPInterfaceProperties ip)
    {
        // Some adapters throw instead of answering; those report DHCP as null.
        try { return ip.GetIPv4Properties()?.IsDhcpEnabled; }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException or NotImplementedException) { return null; }
    }

    /// <summary>Adapter name → SSID from <c>netsh wlan show interfaces</c>; empty where that command isn't there.</summary>
    private static Dictionary<string, string> WifiNames()
    {
        Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);
        string output;
        try
        {
            using Process netsh = Process.Start(new ProcessStartInfo("netsh", "wlan show interfaces")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            })!;
            // Reading all output before WaitForExit keeps a full pipe buffer from blocking netsh.
            output = netsh.StandardOutput.ReadToEnd();
            netsh.WaitForExit();
        }
        catch (Win32Exception)
        {
            // netsh could not be started, so no names are known.
            return names;
        }
        string? adapter = null;
        // Splitting on '\n' leaves '\r' behind, which Trim removes.
        foreach (string line in output.Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon < 0)
                continue;
            string key = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
            // Only lines labelled exactly "Name" and "SSID" count, so "BSSID" is ignored. An SSID
            // belongs to the last Name line seen, and an empty SSID is skipped.
            if (key == "Name")
                adapter = value;
            else if (key == "SSID" && adapter != null && value.Length > 0)
                names[adapter] = value;
        }
        return names;
    }
}
