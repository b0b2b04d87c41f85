using System.Net;
using System.Net.Sockets;

namespace JellyDock.Services;

/// <summary>
/// HttpClient for webhook deliveries. It will not connect to a node's Docker API,
/// so a webhook URL cannot be used to drive Docker.
/// </summary>
public static class SafeHttp
{
    /// <summary>
    /// Builds the webhook client. plainPort is the node's plain Docker API port, checked together
    /// with DockerClientFactory.TlsPort.
    /// </summary>
    public static HttpClient Create(NodeStore nodes, TimeSpan timeout, int plainPort)
    {
        // Docker API ports on a node: plain (JellyDockOptions.DockerPort) and TLS.
        int[] dockerPorts = [plainPort, DockerClientFactory.TlsPort];
        var handler = new SocketsHttpHandler
        {
            // A redirect could point at a node's Docker port.
            AllowAutoRedirect = false,
            ConnectCallback = async (context, ct) =>
            {
                var port = context.DnsEndPoint.Port;
                var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct);
                // Only the two Docker ports are checked, so other ports on a node's address still
                // connect.
                if (dockerPorts.Contains(port))
                {
                    // Nodes whose Ip is not a literal address cannot match and are skipped.
                    var nodeIps = nodes.All()
                        .Select(n => IPAddress.TryParse(n.Ip, out var ip) ? Plain(ip) : null)
                        .OfType<IPAddress>()
                        .ToList();
                    // Both sides go through Plain, so an IPv4-mapped IPv6 answer still matches a
                    // node's IPv4 address.
                    if (addresses.Any(a => nodeIps.Contains(Plain(a))))
                        throw new HttpRequestException(
                            $"Refused: {context.DnsEndPoint.Host}:{port} is the Docker API of a node.");
                }

                // Connect to the addresses just checked, not to a fresh DNS answer.
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(addresses, port, ct);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    // Until the NetworkStream exists nothing owns the socket, so a failed connect
                    // must dispose it here.
                    socket.Dispose();
                    throw;
                }
            },
        };
        return new HttpClient(handler) { Timeout = timeout };
    }

    private static IPAddress Plain(IPAddress ip) => ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
}
