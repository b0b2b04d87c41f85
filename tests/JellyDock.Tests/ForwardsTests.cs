using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

[Collection("service")]
public class ForwardsTests(ServiceFixture service)
{
    /// <summary>
    /// One /api/forwards entry. Blocked marks a port that another node already holds, and Local
    /// marks a loopback-only publish.
    /// </summary>
    private record Row(int Port, string Node, string? Error, bool Blocked, string Mode, string Protocol, bool Local);

    [Fact]
    public async Task PublishedPortIsRelayedReportedAsConflictAndDropped()
    {
        // NodeStore is used to add a second node entry that points at the same daemon.
        var nodes = service.Services.GetRequiredService<NodeStore>();
        using var docker = service.Docker();
        await RunAsync(docker, "tfwd-web", "18080:80");
        try
        {
            await Until(async () => (await Rows()).Any(r => r is { Port: 18080, Mode: "relay", Blocked: false, Local: false } && r.Node == service.Node.Name));
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            // The page must come through the relay on the host's switch address; until the relay
            // is up, TryGet returns null and the wait goes on.
            await Until(async () => await TryGet(http, "http://10.77.0.1:18080/") == "tfwd-hello");

            // A second node entry at the same daemon publishes the same port: the first node keeps it.
            nodes.Upsert(new Node("tfwd-twin", service.Node.Ip));
            try
            {
                // The twin's row is blocked while the original node's row for the same port stays
                // active.
                await Until(async () => await Rows() is var rows && rows.Any(r => r is { Port: 18080, Node: "tfwd-twin", Blocked: true })
                    && rows.Any(r => r is { Port: 18080, Blocked: false } && r.Node == service.Node.Name));
            }
            finally { nodes.Remove("tfwd-twin"); }
        }
        finally { await RemoveAsync(docker, "tfwd-web"); }
        // Once the container is gone, the loop drops the port's row.
        await Until(async () => (await Rows()).All(r => r.Port != 18080));
    }

    [Fact]
    public async Task LoopbackPortIsServedOnTheHostLoopbackOnly()
    {
        using var docker = service.Docker();
        await RunAsync(docker, "tfwd-local", "127.0.0.1:18081:80");
        try
        {
            await Until(async () => (await Rows()).Any(r => r is { Port: 18081, Local: true, Blocked: false }));
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            await Until(async () => await TryGet(http, "http://127.0.0.1:18081/") == "tfwd-hello");
            var relay = await docker.Containers.InspectContainerAsync(NodeLoopbackRelay.ContainerName);
            Assert.True(relay.State.Running);
            using var tcp = new TcpClient();
            // A loopback-only publish must not be reachable on the host's switch address, so the
            // connection is refused.
            await Assert.ThrowsAsync<SocketException>(async () => await tcp.ConnectAsync("10.77.0.1", 18081));
        }
        finally { await RemoveAsync(docker, "tfwd-local"); }
        // Without localhost-only ports the helper goes away.
        await Until(async () => (await Rows()).All(r => r.Port != 18081)
            && (await docker.Containers.ListContainersAsync(new() { All = true })).All(c => !c.Names.Contains("/" + NodeLoopbackRelay.ContainerName)));
    }

    [Fact]
    public async Task UdpAndVisitorAddressPortsBecomeNatMappings()
    {
        // Somebody else's mapping, which must survive.
        await NatMappings.AddAsync("JellyDockSwitch", "10.77.0.9", 18089);
        using var docker = service.Docker();
        // One UDP port and one TCP port.
        await RunAsync(docker, "tfwd-nat", "18082:53/udp", "18083:80");
        try
        {
            // UDP is NAT-mapped even without the visitor-address setting.
            await Until(async () => (await Rows()).Any(r => r is { Port: 18082, Mode: "nat", Protocol: "udp" })
                && Mappings().Contains(("UDP", 18082, service.Node.Ip)));

            // Keeping the visitor address turns the TCP port into a NAT mapping as well.
            await Keep(true);
            await Until(async () => (await Rows()).Any(r => r is { Port: 18083, Mode: "nat", Protocol: "tcp" })
                && Mappings().Contains(("TCP", 18083, service.Node.Ip)));

            await Keep(false);
            // Turning it off sends the TCP port back to the relay and removes its mapping, while
            // the foreign mapping stays.
            await Until(async () => (await Rows()).Any(r => r is { Port: 18083, Mode: "relay" })
                && !Mappings().Any(m => m.Port == 18083));
            Assert.Contains(("TCP", 18089, "10.77.0.9"), Mappings());
        }
        finally
        {
            // Resets the setting first, then waits until the UDP mapping is gone before removing
            // the foreign one.
            await Keep(false);
            await RemoveAsync(docker, "tfwd-nat");
            await Until(async () => !Mappings().Any(m => m.Port == 18082));
            await NatMappings.RemoveAsync("JellyDockSwitch", 18089);
        }
    }

    [Fact]
    public void PortBookkeepingRules()
    {
        // The protocol matches whatever its case, so 443 with "TCP" counts as tcp.
        Port[] ports = [new() { PublicPort = 80, Type = "tcp" }, new() { PublicPort = 443, Type = "TCP" }, new() { PublicPort = 53, Type = "udp" }];
        Assert.Equal([80, 443], PortForwardService.PublicPorts(ports, "tcp").Order());
        Assert.Equal([53], PortForwardService.PublicPorts(ports, "udp"));

        // A /24 network contains only addresses that share its first three octets, and an IPv6
        // address is not contained. With prefix length 0, any IPv4 address is contained.
        var nat = new NatNetwork("n", NatNetwork.ToUInt(IPAddress.Parse("10.77.0.0")), 24);
        Assert.True(nat.Contains("10.77.0.2"));
        Assert.False(nat.Contains("10.77.1.2"));
        Assert.False(nat.Contains("::1"));
        Assert.True(new NatNetwork("all", 0, 0).Contains("8.8.8.8"));

        Assert.True(NatMappings.IsAnyAddress(new("n", "udp", "0.0.0.0", 53, "10.77.0.2", 53), "UDP"));
        Assert.False(NatMappings.IsAnyAddressTcp(new("n", "TCP", "192.0.2.10", 80, "10.77.0.2", 80)));
        Assert.False(NatMappings.IsAnyAddressTcp(new("n", "TCP", "0.0.0.0", 8080, "10.77.0.2", 80)));
    }


    // busybox httpd on port 80 with the given publishes, written as for docker run -p: [ip:]hostPort:containerPort[/udp].
    private static async Task RunAsync(DockerClient docker, string name, params string[] publishes)
    {
        var bindings = new Dictionary<string, IList<PortBinding>>();
        foreach (var p in publishes.Select(p => p.Split(':')))
        {
            var target = p[^1].Contains('/') ? p[^1] : p[^1] + "/tcp";
            bindings[target] = [new PortBinding { HostIP = p.Length == 3 ? p[0] : "", HostPort = p[^2] }];
        }
        var created = await docker.Containers.CreateContainerAsync(new CreateContainerParameters
        {
            Name = name, Image = "busybox:latest",
            Cmd = ["sh", "-c", "mkdir /www && echo tfwd-hello > /www/index.html && exec httpd -f -p 80 -h /www"],
            ExposedPorts = bindings.Keys.ToDictionary(k => k, _ => new EmptyStruct()),
            HostConfig = new HostConfig { PortBindings = bindings },
        });
        await docker.Containers.StartContainerAsync(created.ID, new ContainerStartParameters());
    }

    /// <summary>
    /// Forced removal stops the still-running container and then removes it by name.
    /// </summary>
    private static Task RemoveAsync(DockerClient docker, string name) =>
        docker.Containers.RemoveContainerAsync(name, new ContainerRemoveParameters { Force = true });

    private async Task<List<Row>> Rows() => (await service.Admin.GetFromJsonAsync<List<Row>>("/api/forwards"))!;

    /// <summary>
    /// Any status other than success throws, failing the test at that step.
    /// </summary>
    private async Task Keep(bool on) =>
        (await service.Admin.PutAsJsonAsync("/api/forwards/settings", new { keepVisitorAddress = on })).EnsureSuccessStatusCode();

    // Static mappings in the Hyper-V stand-in's state.
    private List<(string Protocol, int Port, string Ip)> Mappings()
    {
        // The file is read again on every call, so polling sees the latest state.
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(service.DataDir, "hyperv.json")));
        return doc.RootElement.GetProperty("natMappings").EnumerateArray()
            .Select(m => (m.GetProperty("Protocol").GetString()!, m.GetProperty("ExternalPort").GetInt32(), m.GetProperty("InternalIPAddress").GetString()!))
            .ToList();
    }

    private static async Task<string?> TryGet(HttpClient http, string url)
    {
        // A connection failure or the client's 5-second timeout gives null, so Until simply polls
        // again.
        try { return (await http.GetStringAsync(url)).Trim(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
    }

    /// <summary>
    /// Checks up to 90 times, 500 ms apart (about 45 seconds), before the test fails.
    /// </summary>
    private static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 90; i++)
        {
            if (await done()) return;
            await Task.Delay(500);
        }
        Assert.Fail("Timed out waiting for the forwarding loop.");
    }
}
