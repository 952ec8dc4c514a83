/*
 * Decides which network adapters are reported and labels each as Wi-Fi, Ethernet, Virtual or
 * Other. Include applies its exclusions in a fixed order: loopback or tunnel type, filter-binding
 * names, hidden description hints, then "notpresent" status. After that it keeps Wi-Fi and
 * Ethernet adapters in any state, and keeps other kinds only when they are up and have an address.
 * Evaluate runs over the finished section and marks it partial when a connected Wi-Fi adapter has
 * no SSID or when no adapters were found.
 */
using TaldaDor.Core.Model;

namespace TaldaDor.Core.Parsing;

public static class NetworkPolicy
{
    public const string WifiWithheldReason = "Wi-Fi name needs location permission";

    private static readonly string[] VirtualHints =
    {
        "Virtual", "Hyper-V", "VMware", "VirtualBox", "Bluetooth", "TAP-", "Wintun",
        "WireGuard", "Tailscale", "ZeroTier", "Wi-Fi Direct"
    };

    private static readonly string[] HiddenHints =
    {
        "WAN Miniport", "Kernel Debug", "Teredo", "6to4", "IP-HTTPS", "ISATAP", "Loopback"
    };

    /// <summary>
    /// The description check runs before the interface type, so a "Hyper-V Virtual Ethernet
    /// Adapter" of type Ethernet is labelled Virtual.
    /// </summary>
    public static string AdapterKind(string? interfaceType, string? description = null) => LooksVirtual(description)
        ? "Virtual"
        : interfaceType switch
        {
            "Wireless80211" => "Wi-Fi",
            "Ethernet" or "GigabitEthernet" or "FastEthernetT" or "FastEthernetFx" or "Ethernet3Megabit" => "Ethernet",
            _ => "Other"
        };

    public static bool Include(string? interfaceType, string? status, string? name, string? description, bool hasAddress)
    {
        if (interfaceType is "Loopback" or "Tunnel")
        {
            return false;
        }

        if (IsFilterBinding(name!))
        {
            return false;
        }

        if (description != null && HiddenHints.Any(h => description.Contains(h, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        if (status == "notpresent")
        {
            return false;
        }

        var kind = AdapterKind(interfaceType, description);
        if (status == "up")
        {
            // An up Virtual or Other adapter is kept only if it has an address, but Wi-Fi and
            // Ethernet are kept without one.
            return hasAddress || kind is "Wi-Fi" or "Ethernet";
        }

        return kind is "Wi-Fi" or "Ethernet";
    }

    public static bool LooksVirtual(string? description) =>
        description != null && VirtualHints.Any(h => description.Contains(h, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matches names ending in a dash and four digits, for example "...Filter-0000": name[^5] is
    /// '-' and the last four characters are all digits.
    /// </summary>
    private static bool IsFilterBinding(string name) =>
        name.Length > 5 && name[^5] == '-' && name[^4..].All(char.IsAsciiDigit);

    public static void Evaluate(NetworkSection section)
    {
        // A Wi-Fi adapter that is up with an IPv4 address or gateway but an empty SSID is treated
        // as connected with its network name withheld.
        section.WifiNameWithheld = section.Adapters.Any(a =>
            a.Kind == "Wi-Fi" && a.Status == "up" && (a.IPv4.Count > 0 || a.Gateways.Count > 0)
            && string.IsNullOrWhiteSpace(a.Ssid));

        if (section.WifiNameWithheld)
        {
            section.MarkPartial(WifiWithheldReason);
        }

        if (section.Adapters.Count == 0)
        {
            section.MarkPartial("no network adapters found");
        }
    }
}
