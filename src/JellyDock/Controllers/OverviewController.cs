/*
 * Builds one overview of every node known to both NodeStore and HyperVService: node state, Docker
 * reachability, container counts, and a status row for each host port that running containers
 * publish. Get reads the node states, calls Load for each node in parallel, then builds ownership
 * maps across all nodes, because only one node can win a given host port. Each published port is
 * then classified against those maps and one snapshot of PortForwardService. A node whose Docker
 * call fails still appears, marked unreachable and with no containers, while a failure to read the
 * states ends the request with a 500 and an ApiError body.
 */
using System.Collections.Generic;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;

namespace JellyDock.Controllers;

/// <summary>
/// Reachable is true only when the container list call succeeded; Containers counts every
/// container, RunningContainers only the running ones, and both are 0 for a stopped or unreachable
/// node.
/// </summary>
public record OverviewNode(string Name, string State, bool IsRunning, string IpAddress, bool Reachable, string Error, int Containers, int RunningContainers);
/// <summary>
/// Status is "forwarded", "conflict", "error" or "not-forwarded"; Message holds the reason, a
/// localhost note, or null for a plain forwarded port.
/// </summary>
public record OverviewPort(int HostPort, int ContainerPort, string Protocol, string Node, string NodeIp, string Container, string ContainerId, string Project, string Status, string Message);
public record Overview(IList<OverviewNode> Nodes, IList<OverviewPort> Ports);

/// <summary>Error answer: { "error": ... }.</summary>
public record ApiError<T>(T Error);

[ApiController]
[Route("api/overview")]
public class OverviewController : ControllerBase
{
    private readonly NodeStore nodes;
    private readonly HyperVService hyperV;
    private readonly DockerClientFactory factory;
    private readonly PortForwardService forwards;
    private readonly ILogger<OverviewController> log;

    public OverviewController(NodeStore nodes, HyperVService hyperV,
        DockerClientFactory factory, PortForwardService forwards, ILogger<OverviewController> log)
    {
        this.nodes = nodes;
        this.hyperV = hyperV;
        this.factory = factory;
        this.forwards = forwards;
        this.log = log;
    }

    /// <summary>
    /// One read across every node: port map, container counts, and which nodes answer.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        Dictionary<string, string> states;
        try
        {
            states = await hyperV.GetStatesAsync();
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Overview failed");
            return StatusCode(500, new ApiError<string>(ex.Message));
        }

        // Dropping nodes missing from states keeps the states[n.Name] lookup below from failing,
        // and the name order is what makes "the first node by name wins" hold, because TryAdd
        // keeps the first entry.
        var all = nodes.All().Where(n => states.ContainsKey(n.Name))
            .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToList();

        // Task.WhenAll returns results in input order, so loads stays sorted by node name.
        var loads = await Task.WhenAll(all.Select(n => Load(n, states[n.Name], ct)));

        // Union over all nodes. Per node would report a port held by a container on
        // another node as free, and the forward that did bind it would be shown here
        // as "could not be bound" while it is in fact up.
        var openPorts = new Dictionary<int, string>();
        // TCP and UDP get separate maps because the same port number can be owned by different
        // nodes on each protocol.
        var openUdpPorts = new Dictionary<int, string>();
        foreach (var (info, cs) in loads)
        {
            // Example: if nodes "alpha" and "beta" both publish 8080/tcp openly, openPorts[8080]
            // is "alpha", and beta's row later becomes a conflict.
            foreach (var port in cs.SelectMany(c => c.Ports).Where(p => IsForwardable(p, "tcp")).Select(p => p.PublicPort).Distinct())
                openPorts.TryAdd(port, info.Name);
            foreach (var port in cs.SelectMany(c => c.Ports).Where(p => IsForwardable(p, "udp")).Select(p => p.PublicPort).Distinct())
                openUdpPorts.TryAdd(port, info.Name);
        }

        // A port published on 127.0.0.1 only is not in openPorts. When several nodes
        // publish the same port on localhost, the first node by name wins it.
        var localOnlyOwners = new Dictionary<int, string>();
        foreach (var (info, cs) in loads)
            foreach (var port in cs.SelectMany(c => c.Ports).Where(IsLocalTcp).Select(p => p.PublicPort).Distinct())
                if (!openPorts.ContainsKey(port))
                    localOnlyOwners.TryAdd(port, info.Name);

        // Taking a single snapshot means every row is compared against the same forward state.
        var live = forwards.Snapshot();
        var rows = new List<OverviewPort>();

        foreach (var (info, cs) in loads)
        {
            foreach (var c in cs)
            {
                // A container with no name falls back to the first 12 characters of its ID.
                var name = c.Names.FirstOrDefault()?.TrimStart('/') ?? c.ID[..12];
                c.Labels.TryGetValue("com.docker.compose.project", out var project);

                // The key leaves out the IP apart from the loopback flag, so one mapping listed on
                // two open addresses yields one row, while its loopback and open binds stay
                // separate rows.
                foreach (var p in c.Ports.Where(p => p.PublicPort > 0)
                    .DistinctBy(p => (p.PublicPort, p.PrivatePort, p.Type, Loopback: Loopback(p))))
                {
                    // A port with no Type is treated as TCP.
                    var proto = (p.Type ?? "tcp").ToLowerInvariant();
                    var hostPort = p.PublicPort;

                    string status;
                    string? error;

                    var owners = proto == "udp" ? openUdpPorts : openPorts;

                    // The order of the branches matters: other protocols are handled first, and
                    // localhost TCP is handled before the general loopback case.
                    if (proto is not ("tcp" or "udp"))
                    {
                        error = $"{proto.ToUpperInvariant()} is not opened on the Windows host. Use the node's address.";
                        status = "not-forwarded";
                    }
                    else if (IsLocalTcp(p))
                    {
                        // A TCP port bound to 127.0.0.1 only is reachable through localhost
                        // on the host, unless an open publish or another node wins the port.
                        if (openPorts.TryGetValue(hostPort, out var winner))
                        {
                            // An open publish on any node beats a localhost-only one. If no node
                            // publishes the port openly, the earlier loop has put it into
                            // localOnlyOwners, so the lookup in the next branch finds an entry.
                            error = $"Node '{winner}' publishes the same port openly and wins it. This container is not reachable on the host.";
                            status = "conflict";
                        }
                        else if (localOnlyOwners[hostPort] != info.Name)
                        {
                            error = $"Node '{localOnlyOwners[hostPort]}' publishes the same port and wins it. This container is not reachable on the host.";
                            status = "conflict";
                        }
                        else
                        {
                            // Only forwards that carry an Error are looked up; when none matches,
                            // the port counts as forwarded. Blocked forwards show as conflicts,
                            // others as errors.
                            var dto = live.FirstOrDefault(f => f.Port == hostPort && f.Node == info.Name && f.Protocol == "tcp" && f.Error != null);
                            if (dto != null)
                            {
                                error = dto.Error;
                                status = dto.Blocked ? "conflict" : "error";
                            }
                            else
                            {
                                status = "forwarded";
                                error = "Published on 127.0.0.1: reachable on this server only (localhost), not from the network.";
                            }
                        }
                    }
                    else if (Loopback(p))
                    {
                        // This branch is reached by UDP on either loopback address and by TCP on
                        // ::1.
                        error = proto == "udp"
                            ? "Published on 127.0.0.1 only. UDP on the loopback address is not forwarded to Windows."
                            : "Bound to the loopback address inside the node, so it is not reachable from Windows.";
                        status = "not-forwarded";
                    }
                    else if (owners[hostPort] != info.Name)
                    {
                        // owners names the node that won this non-loopback port first by name; any
                        // other node publishing it is reported as a conflict.
                        error = $"Node '{owners[hostPort]}' publishes the same port and wins it. This container is not reachable on the host.";
                        status = "conflict";
                    }
                    else
                    {
                        var dto = live.FirstOrDefault(f => f.Port == hostPort && f.Node == info.Name && f.Protocol == proto && f.Error != null);
                        if (dto != null)
                        {
                            error = dto.Error;
                            status = dto.Blocked ? "conflict" : "error";
                        }
                        else
                        {
                            status = "forwarded";
                            error = null;
                        }
                    }

                    rows.Add(new OverviewPort(hostPort, p.PrivatePort, proto, info.Name, info.IpAddress, name, c.ID, project, status, error));
                }
            }
        }

        // Rows are sorted by host port, then protocol, then node name ignoring case, so the same
        // port on different nodes sits together.
        return Ok(new Overview(loads.Select(r => r.Node).ToList(), [.. rows.OrderBy(r => r.HostPort).ThenBy(r => r.Protocol).ThenBy(r => r.Node, StringComparer.OrdinalIgnoreCase)]));
    }

    /// <summary>
    /// Both the IPv4 and the IPv6 loopback addresses count.
    /// </summary>
    private static bool Loopback(Port p) => p.IP == "127.0.0.1" || p.IP == "::1";

    // A TCP port published on 127.0.0.1 only.
    private static bool IsLocalTcp(Port p) =>
        p.PublicPort > 0 && p.IP == "127.0.0.1" && string.Equals(p.Type, "tcp", StringComparison.OrdinalIgnoreCase);

    // TCP and UDP on a real bind interface can be forwarded by the host proxy.
    private static bool IsForwardable(Port p, string proto) =>
        p.PublicPort > 0 &&
        string.Equals(p.Type, proto, StringComparison.OrdinalIgnoreCase) &&
        !Loopback(p);

    /// <summary>
    /// Returns the node summary and its running containers only, although the counts include every
    /// container. A node that is not "Running" is not contacted. Docker gets six seconds on a token
    /// linked to the request. Cancellation by the caller is rethrown, while a timeout or any other
    /// failure yields an unreachable node with a message.
    /// </summary>
    private async Task<(OverviewNode Node, IList<ContainerListResponse> Containers)> Load(Node node, string state, CancellationToken ct)
    {
        var running = state.Equals("Running", StringComparison.OrdinalIgnoreCase);
        if (!running)
            return (new OverviewNode(node.Name, state, false, node.Ip, false, null, 0, 0), new List<ContainerListResponse>());

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            using var client = factory.Create(node, DockerClientFactory.QuickTimeout);
            var all = await client.Containers.ListContainersAsync(new ContainersListParameters { All = true }, timeout.Token);
            // The comparison with "running" is case-sensitive, unlike the node state check above.
            var runningContainers = all.Where(c => c.State == "running").ToList();
            return (new OverviewNode(node.Name, state, true, node.Ip, true, null, all.Count, runningContainers.Count), runningContainers);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // Caller cancellation was rethrown by the filter above, so an
            // OperationCanceledException here comes from the six-second timeout.
            return (new OverviewNode(node.Name, state, true, node.Ip, false, ex is OperationCanceledException ? "Docker did not answer in time." : ex.Message, 0, 0),
                new List<ContainerListResponse>());
        }
    }
}
