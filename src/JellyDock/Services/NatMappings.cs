/*
 * Reads and changes the host's Windows NAT setup by running PowerShell commands and parsing their
 * text output. Each command prints one pipe-separated line per object, and the parsers keep only
 * the lines whose fields all parse. Lines that don't parse are dropped without an error. Added
 * mappings always use the same external and internal port on AnyAddress, which is the form that
 * RemoveAsync deletes and IsAnyAddress recognizes. NatNetwork stores its network address as a
 * big-endian uint so that Contains can compare it with a masked IPv4 address.
 */
using System.Net;
using System.Net.Sockets;

namespace JellyDock.Services;

// Windows NAT networks on the host + port forwards (Get-/Add-/Remove-NetNat*).
// Elevation is provided by the service LocalSystem; in debugging mode (no
// privileges) the commands fail -> the UI then shows an error.
public record NatNetwork(string Name, uint Network, int PrefixLength)
{
    // is the IP (IPv4) within this NAT network?
    public bool Contains(string ip)
    {
        // Unparsable strings and IPv6 addresses are never inside a network, so only IPv4
        // membership is tested.
        if (!IPAddress.TryParse(ip, out var a) || a.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        // Prefix 24 gives 0xFFFFFFFF << 8 = 0xFFFFFF00. Prefix 0 needs its own case because C#
        // keeps only the low five bits of a uint shift count, so a shift by 32 would leave all
        // ones instead of giving an empty mask.
        uint mask = PrefixLength == 0 ? 0 : 0xFFFFFFFFu << (32 - PrefixLength);
        return (ToUInt(a) & mask) == (Network & mask);
    }

    public static uint ToUInt(IPAddress a)
    {
        var b = a.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }
}

public record StaticMapping(string Nat, string Protocol, string External, int ExternalPort, string InternalIp, int InternalPort);

public static class NatMappings
{
    private static Task<string> RunAsync(string script) => PowerShellRunner.RunAsync(script, TimeSpan.FromSeconds(60));

    // networks PLUS their prefix length; IPv4 only (Windows NAT networks)
    public static async Task<List<NatNetwork>> ReadNetworksAsync()
    {
        var raw = await RunAsync("Get-NetNat | ForEach-Object { $_.Name + '|' + $_.InternalIPInterfaceAddressPrefix }");
        // TrimEntries also strips the trailing carriage return from Windows line endings.
        var lines = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var list = new List<NatNetwork>();
        foreach (var line in lines)
        {
            var parts = line.Split('|');
            // A name that itself contains a pipe produces more than two parts, so that network is
            // skipped.
            if (parts.Length != 2)
            {
                continue;
            }

            var cidr = parts[1].Split('/');
            // Keeps only IPv4 prefixes whose length is from 0 to 32; IPv6 or malformed prefixes
            // are dropped.
            if (cidr.Length == 2
                && IPAddress.TryParse(cidr[0], out var ipa) && ipa.AddressFamily == AddressFamily.InterNetwork
                && int.TryParse(cidr[1], out int p) && p is >= 0 and <= 32)
            {
                list.Add(new NatNetwork(parts[0], NatNetwork.ToUInt(ipa), p));
            }
        }

        return list;
    }

    public static async Task<List<StaticMapping>> ReadMappingsAsync()
    {
        // The six fields print in the same order as the StaticMapping constructor parameters.
        var raw = await RunAsync(
            "Get-NetNatStaticMapping | ForEach-Object { \"$($_.NatName)|$($_.Protocol)|$($_.ExternalIPAddress)|$($_.ExternalPort)|$($_.InternalIPAddress)|$($_.InternalPort)\" }");
        var lines = raw.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var list = new List<StaticMapping>();
        foreach (var line in lines)
        {
            var parts = line.Split('|');
            // The line must have exactly six fields and two numeric ports; any other line is
            // ignored.
            if (parts.Length == 6 && int.TryParse(parts[3], out int externalPort) && int.TryParse(parts[5], out int internalPort))
            {
                list.Add(new StaticMapping(parts[0], parts[1], parts[2], externalPort, parts[4], internalPort));
            }
        }

        return list;
    }

    // external address of a pass-through mapping ("0.0.0.0" in Windows NAT = all addresses)
    public const string AnyAddress = "0.0.0.0";

    public static Task AddAsync(string nat, string internalIp, int port, string protocol = "TCP") => RunAsync(
        $"Add-NetNatStaticMapping -NatName {PowerShellRunner.Q(nat)} -Protocol {PowerShellRunner.Q(protocol)} -ExternalIPAddress {AnyAddress} -ExternalPort {port} " +
        $"-InternalIPAddress {PowerShellRunner.Q(internalIp)} -InternalPort {port} | Out-Null");

    /// <summary>
    /// Deletes only mappings on AnyAddress for this NAT, protocol and external port, and leaves
    /// mappings on specific external addresses alone. When nothing matches, the pipeline does
    /// nothing. The doubled braces produce literal script-block braces.
    /// </summary>
    public static Task RemoveAsync(string nat, int port, string protocol = "TCP") => RunAsync(
        $"Get-NetNatStaticMapping | Where-Object {{ $_.NatName -eq {PowerShellRunner.Q(nat)} -and $_.Protocol -eq {PowerShellRunner.Q(protocol)} -and $_.ExternalPort -eq {port} " +
        $"-and $_.ExternalIPAddress -eq '{AnyAddress}' }} | ForEach-Object {{ Remove-NetNatStaticMapping -StaticMappingID $_.StaticMappingID -Confirm:$false }}");

    // pass-through mapping of our port on 0.0.0.0 (reachable from outside)?
    public static bool IsAnyAddress(StaticMapping m, string protocol) => string.Equals(m.Protocol, protocol, StringComparison.OrdinalIgnoreCase)
        && m.External == AnyAddress && m.ExternalPort == m.InternalPort;

    /// <summary>
    /// TCP shorthand for IsAnyAddress.
    /// </summary>
    public static bool IsAnyAddressTcp(StaticMapping m) => IsAnyAddress(m, "TCP");
}
