using System.Net;
using System.Net.NetworkInformation;

namespace JellyDock.Services;

/// <summary>
/// The addresses the web app is reached on: always localhost, and additionally the host
/// address handed in, when this machine holds it. Both use the same port.
/// </summary>
public static class WebAddress
{
    public const int Port = 5757;

    public const string LocalUrl = "http://localhost:5757";

    /// <summary>
    /// The URL on the given host address, or null when that address is not valid or is not
    /// held by this machine.
    /// </summary>
    public static string? NodeUrl(string? hostIp)
    {
        var ip = HostAccess.ValidHostIp(hostIp);
        if (ip is null || !IsLocalAddress(ip)) return null;
        return $"http://{ip}:{Port}";
    }

    /// <summary>
    /// The URLs the web app binds. The host address is added only when this machine
    /// actually holds it.
    /// </summary>
    public static string[] ListenUrls(string? hostIp)
    {
        var node = NodeUrl(hostIp);
        return node is null ? new[] { LocalUrl } : new[] { LocalUrl, node };
    }

    private static bool IsLocalAddress(string ip)
    {
        if (!IPAddress.TryParse(ip, out var wanted)) return false;
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Any(a => a.Address.Equals(wanted));
        }
        catch (NetworkInformationException) { return false; }
    }
}
