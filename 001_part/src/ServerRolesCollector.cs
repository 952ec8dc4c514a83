using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using TaldaDor.Core.Model;
using TaldaDor.Core.Parsing;

/// <summary>Reads the server roles, features, shares and virtual machines.</summary>
internal static partial class ServerRolesCollector
{
    /// <summary>
    /// Read once per process on first use; later calls reuse the cached text.
    /// </summary>
    private static readonly Lazy<string> CachedServerInfo = new(ReadServerInfo);

    /// <summary>One JSON object describing the server, printed by Windows PowerShell.</summary>
    private const string Script = """
        $ErrorActionPreference = 'SilentlyContinue'
        $cs = Get-CimInstance Win32_ComputerSystem
        $info = [ordered]@{
            DomainRole = $cs.DomainRole
            Domain = $cs.Domain
            Features = @(Get-CimInstance Win32_ServerFeature | ForEach-Object { @{ Id = [int]$_.ID; ParentId = [int]$_.ParentID; Name = $_.Name } })
            Services = @(Get-Service | ForEach-Object { @{ Name = $_.Name; Status = [string]$_.Status; StartType = [string]$_.StartType } })
            Shares = @(Get-CimInstance Win32_Share | ForEach-Object { @{ Name = $_.Name; Path = $_.Path; Type = [long]$_.Type; Description = $_.Description } })
            HyperVNeedsAdmin = $false
        }
        $ns = 'root\virtualization\v2'
        try {
            $info.Vms = @(Get-CimInstance -Namespace $ns -ClassName Msvm_ComputerSystem -Filter "Caption='Virtual Machine'" -ErrorAction Stop |
                ForEach-Object { @{ Id = $_.Name; Name = $_.ElementName; EnabledState = [long]$_.EnabledState } })
            $info.VmSettings = @(Get-CimInstance -Namespace $ns -ClassName Msvm_VirtualSystemSettingData -Filter "VirtualSystemType='Microsoft:Hyper-V:System:Realized'" |
                ForEach-Object { @{ VmId = $_.VirtualSystemIdentifier; SubType = $_.VirtualSystemSubType; Version = $_.Version } })
            $info.VmMemory = @(Get-CimInstance -Namespace $ns -ClassName Msvm_MemorySettingData |
                ForEach-Object { @{ InstanceId = $_.InstanceID; Megabytes = [long]$_.VirtualQuantity; Dynamic = [bool]$_.DynamicMemoryEnabled } })
            $info.VmProcessors = @(Get-CimInstance -Namespace $ns -ClassName Msvm_ProcessorSettingData |
                ForEach-Object { @{ InstanceId = $_.InstanceID; Count = [long]$_.VirtualQuantity } })
            $info.VmDisks = @(Get-CimInstance -Namespace $ns -ClassName Msvm_StorageAllocationSettingData -Filter "ResourceType=31" |
                ForEach-Object { @{ InstanceId = $_.InstanceID; Paths = @($_.HostResource) } })
        } catch {
            $info.HyperVNeedsAdmin = "$_" -match 'denied'
        }
        $info | ConvertTo-Json -Depth 5 -Compress
        """;

    private sealed record ServerInfo(
        long? DomainRole,
        string? Domain,
        List<ServerFeatureRaw>? Features,
        List<ServiceStateRaw>? Services,
        List<ShareRaw>? Shares,
        bool HyperVNeedsAdmin,
        List<VmRaw>? Vms,
        List<VmSettingsRaw>? VmSettings,
        List<VmMemoryRaw>? VmMemory,
        List<VmProcessorRaw>? VmProcessors,
        List<VmDiskRaw>? VmDisks);

    public static ServerRolesSection Collect(string? productType)
    {
        ServerRolesSection section = new() { ServerType = ServerRolesMapper.ClassifyServer(productType, null) };
        ServerInfo? info;
        try
        {
            info = JsonSerializer.Deserialize<ServerInfo>(CachedServerInfo.Value, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Win32Exception ex)
        {
            section.MarkUnavailable("Windows PowerShell couldn't be started: " + ex.Message);
            return section;
        }
        catch (JsonException)
        {
            info = null;
        }
        if (info == null)
        {
            section.MarkUnavailable("Windows PowerShell didn't describe the server");
            return section;
        }

        section.ServerType = ServerRolesMapper.ClassifyServer(productType, info.DomainRole);
        section.DomainName = string.IsNullOrWhiteSpace(info.Domain) ? null : info.Domain;
        section.Roles = ServerRolesMapper.MapRoles(info.Features ?? new(),
            (info.Services ?? new()).GroupBy(x => x.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase));
        section.Shares = ServerRolesMapper.MapShares(info.Shares ?? new());
        section.VirtualMachines = ServerRolesMapper.JoinVirtualMachines(info.Vms ?? new(), info.VmSettings ?? new(),
            info.VmMemory ?? new(), info.VmProcessors ?? new(), info.VmDisks ?? new());
        foreach (VirtualDiskInfo disk in section.VirtualMachines.SelectMany(vm => vm.Disks))
            disk.SizeBytes = File.Exists(disk.Path) ? new FileInfo(disk.Path).Length : null;
        if (info.HyperVNeedsAdmin)
            section.MarkPartial(ServerRolesMapper.HyperVNeedsAdminReason);
        return section;
    }

    /// <summary>Runs the script in Windows PowerShell and returns what it printed.</summary>
    private static string ReadServerInfo()
    {
        string script = Path.Combine(Path.GetTempPath(), "TaldaDor-server-" + Guid.NewGuid().ToString("N") + ".ps1");
        File.WriteAllText(script, Script);
        try
        {
            using Process powershell = Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{script}\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            })!;
            string output = powershell.StandardOutput.ReadToEnd();
            powershell.WaitForExit();
            return output;
        }
        finally
        {
            File.Delete(script);
        }
    }
}
