using Microsoft.Win32;
using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

/// <summary>Installed printers and the user's printer connections, with how each is connected.</summary>
internal static class PrintersCollector
{
    private const string PrintersKey = @"SYSTEM\CurrentControlSet\Control\Print\Printers";
    private const string TcpPortsKey = @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\";
    /// <summary>
    /// Bits of the printer's Attributes value, each tested on its own, so one printer can be
    /// flagged both network and local.
    /// </summary>
    private const int Shared = 0x8, Network = 0x10, Local = 0x40;

    public static PrintersSection Collect(Snapshot s)
    {
        // "Device" is "name,winspool,port": the default printer is its first part.
        string? defaultPrinter = Reg.String(RegistryHive.CurrentUser, @"Software\Microsoft\Windows NT\CurrentVersion\Windows", "Device")?.Split(',')[0];
        PrintersSection section = new();
        using (RegistryKey? printers = Reg.Open(RegistryHive.LocalMachine, PrintersKey))
        {
            foreach (var (name, printer) in Reg.SubKeys(printers))
            {
                using (printer)
                {
                    // A missing Attributes value reads as 0, so no bit is set and the printer is
                    // neither network, local nor shared.
                    int attributes = (int)(printer.GetValue("Attributes") ?? 0);
                    string? port = printer.GetValue("Port") as string;
                    PrinterInfo info = Classify(name, port, (attributes & Network) != 0, (attributes & Local) != 0, defaultPrinter);
                    info.Driver = printer.GetValue("Printer Driver") as string;
                    info.IsShared = (attributes & Shared) != 0;
                    info.ShareName = printer.GetValue("Share Name") as string;
                    section.Printers.Add(info);
                }
            }
        }
        // A connection is stored as ",,server,queue" for \\server\queue.
        using (RegistryKey? connections = Reg.Open(RegistryHive.CurrentUser, @"Printers\Connections"))
        {
            foreach (string connection in connections?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // For example ",,srv,q" becomes "\\srv\q", the same form a UNC queue name has.
                string name = connection.Replace(',', '\\');
                // A connection already listed among the machine's printers is not added twice, and
                // names compare ignoring case.
                if (!section.Printers.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    section.Printers.Add(Classify(name, null, true, false, defaultPrinter));
            }
        }
        return section;
    }

    private static PrinterInfo Classify(string name, string? port, bool isNetwork, bool isLocal, string? defaultPrinter)
    {
        // A non-empty HostName is preferred and IPAddress is the fallback. With no port, no host
        // is looked up.
        string? tcpHost = port == null ? null
            : Reg.String(RegistryHive.LocalMachine, TcpPortsKey + port, "HostName") is { Length: > 0 } host ? host
            : Reg.String(RegistryHive.LocalMachine, TcpPortsKey + port, "IPAddress");
        var (kind, printerHost, scope) = PrinterPortClassifier.Classify(name, port, isNetwork, isLocal, tcpHost);
        return new PrinterInfo
        {
            Name = name,
            PortName = port,
            PortKind = kind,
            Host = printerHost,
            Scope = scope,
            IsDefault = string.Equals(name, defaultPrinter, StringComparison.OrdinalIgnoreCase)
        };
    }
}
