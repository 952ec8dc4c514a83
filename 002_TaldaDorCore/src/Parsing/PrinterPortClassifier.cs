/*
 * Sorts a printer into a type (Shared, TCP/IP, WSD, USB, Virtual, File, Local or Other), an
 * optional host, and a user or machine scope. Classify tests the checks in a fixed order and
 * returns at the first match, so the order settles overlaps. Shared printers come first, then
 * TCP/IP hosts from a supplied port host or an IPv4-shaped port name, then port prefixes.
 * IsVirtual is checked before FILE: and LPT/COM, so a PDF printer on LPT1 is reported as Virtual.
 */
using System.Net;
using System.Net.Sockets;
using TaldaDor.Core.Model;

namespace TaldaDor.Core.Parsing;

public static class PrinterPortClassifier
{
    private static readonly string[] VirtualPorts = { "PORTPROMPT:", "NUL:", "XPSPORT:", "SHRFAX:" };
    private static readonly string[] VirtualNames =
    {
        "Microsoft Print to PDF", "Microsoft XPS Document Writer", "Fax", "OneNote"
    };

    /// <returns>Type, Host, Scope: a per-user share is <see cref="ItemScope.User"/>, every other printer is machine.</returns>
    public static (string Type, string? Host, ItemScope Scope) Classify(string name, string? portName, bool isNetwork, bool isLocal,
        string? tcpPortHost)
    {
        // A null port becomes "", so all the later prefix and equality checks simply fail and fall
        // through to Other.
        var port = portName?.Trim() ?? "";

        if (name.StartsWith("\\\\", StringComparison.Ordinal))
        {
            // "\\\\server\\queue" gives host "server"; a bare "\\\\" gives an empty host, which is
            // returned as null.
            var host = name.TrimStart('\\').Split('\\')[0];
            return ("Shared", host.Length > 0 ? host : null, ItemScope.User);
        }

        if (isNetwork && !isLocal)
        {
            return ("Shared", null, ItemScope.User);
        }

        // An explicitly supplied TCP port host takes precedence over any address parsed from the
        // port name.
        if (!string.IsNullOrWhiteSpace(tcpPortHost))
        {
            return ("TCP/IP", tcpPortHost!.Trim(), ItemScope.Machine);
        }

        var hostFromPort = TryHostFromPortName(port);
        if (hostFromPort != null)
        {
            return ("TCP/IP", hostFromPort, ItemScope.Machine);
        }

        if (port.StartsWith("WSD", StringComparison.OrdinalIgnoreCase))
        {
            return ("WSD", null, ItemScope.Machine);
        }

        if (port.StartsWith("USB", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("DOT4", StringComparison.OrdinalIgnoreCase))
        {
            return ("USB", null, ItemScope.Machine);
        }

        if (IsVirtual(name, port))
        {
            return ("Virtual", null, ItemScope.Machine);
        }

        if (port.Equals("FILE:", StringComparison.OrdinalIgnoreCase))
        {
            return ("File", null, ItemScope.Machine);
        }

        if (port.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)
            || port.StartsWith("COM", StringComparison.OrdinalIgnoreCase))
        {
            return ("Local", null, ItemScope.Machine);
        }

        return ("Other", null, ItemScope.Machine);
    }

    public static bool IsVirtual(string name, string? portName)
    {
        var port = portName?.Trim() ?? "";
        if (VirtualPorts.Any(p => port.Equals(p, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (port.Contains("OneNote", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Any printer whose name contains "PDF", anywhere and in any case, counts as virtual.
        if (name.Contains("PDF", StringComparison.OrdinalIgnoreCase)
            || port.Contains(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return VirtualNames.Any(n => name.StartsWith(n, StringComparison.OrdinalIgnoreCase));
    }

    private static string? TryHostFromPortName(string port)
    {
        var rest = port.StartsWith("IP_", StringComparison.OrdinalIgnoreCase) ? port[3..] : port;
        var underscore = rest.IndexOf('_');
        if (underscore > 0)
        {
            rest = rest[..underscore];
        }

        // The three-dot check requires a full dotted quad, because IPAddress.TryParse also accepts
        // short forms such as "10.1".
        if (!IPAddress.TryParse(rest, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork || rest.Count(c => c == '.') != 3)
        {
            return null;
        }

        return rest;
    }
}
