using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Docker.DotNet;
using Docker.DotNet.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>
/// Forwards host ports that are published by containers on worker nodes
/// to those nodes. TCP ports are served by relays on the host or by the
/// Windows NAT; UDP ports by static mappings of the Windows NAT.
///
/// Every few seconds the set of ports published by running containers is compared
/// with the set of forwarded ports: new publishes are started, stopped
/// publishes are released. When all containers of a stack are removed, the
/// ports follow.
///
/// Port conflicts (two nodes publishing the same port) are reported in the
/// UI; the first node wins.
/// </summary>
public class PortForwardService : BackgroundService
{
    /// <summary>
    /// At this interval, FailuresBeforeDrop = 4 means at least about 12 seconds of misses before
    /// ports are dropped. It is longer when polls wait out their 10-second timeout.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(3);

    // While a node does not answer a poll, its ports stay in service.
    // Only after this many consecutive misses the ports follow. One missed
    // poll therefore does not stop a running server.
    private const int FailuresBeforeDrop = 4;

    private readonly NodeStore _nodes;
    private readonly DockerClientFactory _clients;
    private readonly IOptions<JellyDockOptions> _options;
    private readonly ForwardSettingsStore _forwardStore;
    private readonly NodeLoopbackRelay _loopback;
    private readonly ILogger<PortForwardService> _log;

    private string? _nodeAccessFor; // host IP and node network the rule exists for
    private DateTime _nodeAccessRetryAt = DateTime.MinValue;

    /// <summary>
    /// TCP ports served by host relays, TCP and UDP ports served by NAT mappings, and per-port
    /// retry times. These are touched only by the reconcile loop, so they are not locked.
    /// </summary>
    private readonly Dictionary<int, Forward> _active = new();
    private readonly Dictionary<int, Node> _natActive = new();
    private readonly Dictionary<int, DateTime> _natRetryAt = new();
    private readonly Dictionary<int, Node> _natUdpActive = new();
    private readonly Dictionary<int, DateTime> _natUdpRetryAt = new();
    private readonly Dictionary<int, string> _natUdpError = new();
    private readonly Dictionary<string, HashSet<int>> _seen = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<int>> _seenUdp = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<int>> _seenLoopback = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _failures = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _natUdpBlockedUntil;
    private List<StaticMapping>? _mappings;
    private DateTime _mappingsAt;
    private List<NatNetwork>? _networks;
    private DateTime _networksAt;
    private DateTime _natReleaseRetryAt;
    private volatile string? _natProblem;
    /// <summary>
    /// Guards _snapshot and the node-access fields, which other threads read or write.
    /// </summary>
    private readonly object _lock = new();
    private List<ForwardDto> _snapshot = new();
    private readonly ConcurrentDictionary<string, string> _lastListError = new(StringComparer.OrdinalIgnoreCase);

    public PortForwardService(
        NodeStore nodes, DockerClientFactory factory, IOptions<JellyDockOptions> options,
        ForwardSettingsStore settings, NodeLoopbackRelay loopback, ILogger<PortForwardService> log)
    {
        _nodes = nodes;
        _clients = factory;
        _options = options;
        _forwardStore = settings;
        _loopback = loopback;
        _log = log;
    }

    /// <summary>
    /// Why the Windows NAT mappings can not be set up, or null when they can.
    /// </summary>
    public string? NatProblem => _natProblem;

    public IReadOnlyList<ForwardDto> Snapshot()
    {
        lock (_lock)
        {
            return _snapshot.ToList();
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Runs once per process start, without delaying the first cycle.
        _ = Task.Run(AllowFirewallAsync, ct);
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Started every cycle. It returns at once while the rule for the current host IP
                // and network is in place, or while a retry is pending.
                _ = Task.Run(EnsureNodeAccessAsync, ct);
                try
                {
                    await ReconcileAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Port forwarding cycle failed");
                }

                await Task.Delay(Interval, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // shutting down
        }
        finally
        {
            // Only the relays are stopped on shutdown. NAT mappings stay, and the next run finds
            // them "already in place" and takes them over.
            foreach (Forward f in _active.Values)
            {
                Stop(f);
            }
            _active.Clear();
        }
    }

    /// <summary>
    /// Allows this application through the Windows firewall for port forwarding.
    /// Applies to the installed service and the tray; not when started via dotnet run.
    /// The rule is kept in sync: one rule, this application.
    /// </summary>
    private async Task AllowFirewallAsync()
    {
        string? exe = Environment.ProcessPath;
        // Under dotnet run the process path is not JellyDock.exe, so no rule is made.
        if (string.IsNullOrEmpty(exe) || !exe.EndsWith("JellyDock.exe", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        const string name = "JellyDock port forwarding";
        try
        {
            // The rule is left alone only when exactly one rule has this name and its program is
            // this exe. Otherwise every rule with the name is removed and one new rule is added.
            await PowerShellRunner.RunAsync(
                $"$name = '{name}'; $exe = {PowerShellRunner.Q(exe)}; " +
                "$rules = @(Get-NetFirewallRule -DisplayName $name -ErrorAction SilentlyContinue); " +
                "$ok = ($rules.Count -eq 1) -and [bool]($rules | Get-NetFirewallApplicationFilter | Where-Object { $_.Program -ieq $exe }); " +
                "if (-not $ok) { Remove-NetFirewallRule -DisplayName $name -ErrorAction SilentlyContinue; " +
                "New-NetFirewallRule -DisplayName $name -Direction Inbound -Action Allow -Profile Any -Program $exe | Out-Null }",
                timeout: TimeSpan.FromSeconds(60));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not create the firewall rule for port forwarding");
        }
    }

    /// <summary>
    /// Allows a node to establish its internal connection to the host, through which the
    /// apps of the host are reached. It connects from inside the network of its containers.
    /// </summary>
    private async Task EnsureNodeAccessAsync()
    {
        string? ip = HostAccess.ValidHostIp(_options.Value.HostIp);
        string? network = HostAccess.NodeNetwork(ip);
        if (ip == null || network == null)
        {
            return;
        }

        string key = ip + "|" + network;
        lock (_lock)
        {
            if (_nodeAccessFor == key || DateTime.UtcNow < _nodeAccessRetryAt)
            {
                return;
            }
            // Claimed before the script runs, so a run started by the next cycle returns instead
            // of running the script twice.
            _nodeAccessFor = key;
        }

        try
        {
            await PowerShellRunner.RunAsync(
                HostAccess.FirewallScript(ip, network), timeout: TimeSpan.FromSeconds(60));
        }
        catch (Exception ex)
        {
            lock (_lock)
            {
                // Cleared only if no newer key has been claimed meanwhile. The 10-minute wait then
                // applies to every key.
                if (_nodeAccessFor == key)
                {
                    _nodeAccessFor = null;
                }
                _nodeAccessRetryAt = DateTime.UtcNow.AddMinutes(10);
            }
            _log.LogWarning(ex,
                "Could not create the firewall rule for host.docker.internal (next try in 10 minutes)");
        }
    }

    private async Task ReconcileAsync(CancellationToken ct)
    {
        // Node order decides conflicts: the node that sorts first by name keeps a contested port,
        // every cycle.
        var nodeList = _nodes.All().OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // Nodes are polled in parallel. Results are applied in the sorted order above.
        var polls = await Task.WhenAll(nodeList.Select(async n => (n, ports: await ListPortsAsync(n, ct))));
        foreach ((Node node, PublishedPorts? ports) in polls)
        {
            if (ports != null)
            {
                _seen[node.Name] = ports.Tcp;
                _seenUdp[node.Name] = ports.Udp;
                _seenLoopback[node.Name] = ports.LoopbackTcp;
                _failures[node.Name] = 0;
                // The helper is updated only from a successful poll. A missing node keeps its
                // helper as it was.
                _loopback.Ensure(node, ports.LoopbackTcp);
            }
            else
            {
                // A miss keeps the last known ports in service. Only after FailuresBeforeDrop
                // misses in a row are they dropped.
                _failures[node.Name] = _failures.GetValueOrDefault(node.Name) + 1;
                if (_failures[node.Name] >= FailuresBeforeDrop)
                {
                    _seen.Remove(node.Name);
                    _seenUdp.Remove(node.Name);
                    _seenLoopback.Remove(node.Name);
                }
            }
        }
        // For nodes that are no longer known: drop entries.
        foreach (string gone in _seen.Keys.Where(k => nodeList.All(n => !n.Name.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList())
        {
            // Nodes that are no longer in the store lose their ports at once, without the miss
            // count.
            _seen.Remove(gone);
            _seenUdp.Remove(gone);
            _seenLoopback.Remove(gone);
        }

        var desired = new Dictionary<int, Node>();
        var problems = new List<ForwardDto>();
        foreach (Node node in nodeList)
        {
            if (!_seen.TryGetValue(node.Name, out HashSet<int>? ports))
            {
                continue;
            }
            foreach (int port in ports.Order())
            {
                if (desired.TryGetValue(port, out Node? owner))
                {
                    problems.Add(new ForwardDto(port, node.Name,
                        $"Port {port} is already forwarded to node '{owner.Name}'.", true, "relay", "tcp", false));
                    continue;
                }

                desired[port] = node;
            }
        }

        // Loopback-only ports are handled after all network-published ports. A port that another
        // node publishes on the network therefore wins, and the loopback claim is reported as a
        // conflict.
        var localOnly = new HashSet<int>();
        foreach (Node node in nodeList)
        {
            if (!_seenLoopback.TryGetValue(node.Name, out HashSet<int>? ports))
            {
                continue;
            }
            foreach (int port in ports.Order())
            {
                if (desired.TryGetValue(port, out Node? owner))
                {
                    problems.Add(new ForwardDto(port, node.Name,
                        $"Port {port} is already forwarded to node '{owner.Name}'.", true, "relay", "tcp", false));
                    continue;
                }

                desired[port] = node;
                localOnly.Add(port);
            }
        }

        var udpDesired = new Dictionary<int, Node>();
        foreach (Node node in nodeList)
        {
            if (!_seenUdp.TryGetValue(node.Name, out HashSet<int>? ports))
            {
                continue;
            }

            foreach (int port in ports.Order())
            {
                if (udpDesired.TryGetValue(port, out Node? owner))
                {
                    problems.Add(new ForwardDto(port, node.Name,
                        $"UDP port {port} is already forwarded to node '{owner.Name}'.", true, "nat", "udp", false));
                    continue;
                }

                udpDesired[port] = node;
            }
        }

        ForwardSettings settings = _forwardStore.Get();
        // UDP is always served through NAT mappings, whatever the KeepVisitorAddress setting.
        await ReconcileUdpAsync(udpDesired, problems, settings);

        // Keeping visitors' addresses: wanted ports go to the Windows NAT and
        // are taken away from the relay. All other ports go to the relay as usual.
        if (settings.KeepVisitorAddress)
        {
            await ReconcileNatAsync(desired, localOnly, problems, settings);
        }
        else if (_natActive.Count > 0 || settings.NatPorts.Count > 0)
        {
            // With the setting off, NAT mappings from an earlier run with it on are removed, until
            // NatPorts is empty.
            await ReleaseNatAsync(settings);
        }
        else
        {
            _natProblem = null;
        }

        // Stop displaced forwards first (node moved, changed scope, taken
        // over by the Windows NAT), then start.
        foreach (var (port, f) in _active.ToList())
        {
            // A relay is stopped when its port is no longer wanted, has moved to another node, has
            // switched between local-only and network, or is now held by a NAT mapping.
            if (!desired.TryGetValue(port, out Node? target) || target != f.Node
                || f.Local != localOnly.Contains(port) || _natActive.ContainsKey(port))
            {
                Stop(f);
                _active.Remove(port);
            }
        }

        foreach ((int port, Node target) in desired)
        {
            // A NAT-served port gets no relay. If its mapping fails, it is missing from
            // _natActive, so a relay starts here in the same cycle.
            if (_active.ContainsKey(port) || _natActive.ContainsKey(port))
            {
                continue;
            }

            try
            {
                bool local = localOnly.Contains(port);
                _active[port] = Start(port, target, local, ct);
                _log.LogInformation("Forwarding host port {Port} to {Node} ({Ip}){Scope}",
                    port, target.Name, target.Ip, local ? ", this server only" : "");
            }
            catch (SocketException ex)
            {
                // A busy host port is not added to _active, so it is tried again next cycle.
                problems.Add(new ForwardDto(port, target.Name,
                    $"Port {port} is in use on the host: {ex.Message}", true, "relay", "tcp", false));
            }
        }

        // Built outside the lock; only the swap is locked. Snapshot() returns a copy, so callers
        // never see a list that is still being built.
        var snapshot = _active.Values
            .Select(f => new ForwardDto(f.Port, f.Node.Name, f.LastError, false, "relay", "tcp", f.Local))
            .Concat(_natActive.Select(kv => new ForwardDto(kv.Key, kv.Value.Name, null, false, "nat", "tcp", false)))
            .Concat(_natUdpActive.Select(kv => new ForwardDto(kv.Key, kv.Value.Name, null, false, "nat", "udp", false)))
            .Concat(problems)
            .OrderBy(f => f.Port)
            .ThenBy(f => f.Protocol)
            .ToList();
        lock (_lock)
        {
            _snapshot = snapshot;
        }
    }

    private async Task<List<StaticMapping>> GetMappingsAsync()
    {
        // The mapping list is cached for 60 seconds. Any add or remove sets _mappingsAt to
        // MinValue, which forces a fresh read next time.
        if (_mappings == null || DateTime.UtcNow - _mappingsAt > TimeSpan.FromSeconds(60))
        {
            _mappings = await NatMappings.ReadMappingsAsync();
            _mappingsAt = DateTime.UtcNow;
        }
        return _mappings;
    }

    private async Task<NatNetwork> NatForAsync(Node node)
    {
        if (_networks == null || DateTime.UtcNow - _networksAt > TimeSpan.FromMinutes(10))
        {
            _networks = await NatMappings.ReadNetworksAsync();
            _networksAt = DateTime.UtcNow;
        }
        // Networks are cached for 10 minutes. A node outside every NAT network throws, and that
        // fails only this port's mapping.
        return _networks.FirstOrDefault(n => n.Contains(node.Ip))
            ?? throw new InvalidOperationException($"No Windows NAT network contains {node.Ip}, the address of node '{node.Name}'.");
    }

    /// <summary>
    /// Makes sure that the wanted ports are served by the Windows NAT.
    /// Mappings of ports from the setting that are no longer needed are removed.
    /// Other static mappings in the NAT are never touched.
    /// </summary>
    private async Task ReconcileNatAsync(
        Dictionary<int, Node> desired, HashSet<int> localOnly, List<ForwardDto> problems, ForwardSettings settings)
    {
        // Local-only ports are never mapped. An empty OnlyPorts means every other wanted port.
        Dictionary<int, Node> wanted = desired
            .Where(kv => !localOnly.Contains(kv.Key)
                && (settings.OnlyPorts.Count == 0 || settings.OnlyPorts.Contains(kv.Key)))
            .ToDictionary(kv => kv.Key, kv => kv.Value);
        // NatPorts lists the mappings this service counts as its own. Only those are ever removed.
        var owned = settings.NatPorts.ToHashSet();
        bool changed = false;

        try
        {
            List<StaticMapping> mappings = await GetMappingsAsync();
            _natProblem = null;

            // Mappings that are ours, but no longer needed or changed, are removed.
            foreach (StaticMapping m in mappings.Where(m => NatMappings.IsAnyAddressTcp(m) && owned.Contains(m.ExternalPort)).ToList())
            {
                if (!wanted.TryGetValue(m.ExternalPort, out Node? target) || target.Ip != m.InternalIp)
                {
                    await NatMappings.RemoveAsync(m.Nat, m.ExternalPort, "TCP");
                    owned.Remove(m.ExternalPort);
                    _natActive.Remove(m.ExternalPort);
                    _mappingsAt = DateTime.MinValue;
                    changed = true;
                    _log.LogInformation("Removed the NAT mapping of port {Port}", m.ExternalPort);
                }
            }

            // A mapping that has been removed by hand or by another program is re-created next time.
            foreach (int port in owned.Where(p => !mappings.Any(m => NatMappings.IsAnyAddressTcp(m) && m.ExternalPort == p)).ToList())
            {
                // An owned port whose mapping has vanished is dropped from owned. If it is still
                // wanted, the loop below adds it again.
                owned.Remove(port);
                _natActive.Remove(port);
                changed = true;
            }

            // Ports that are no longer wanted leave _natActive even when no mapping of ours was
            // removed for them, so a relay can take them.
            foreach (int port in _natActive.Keys.Where(p => !wanted.ContainsKey(p)).ToList())
            {
                _natActive.Remove(port);
            }

            foreach ((int port, Node node) in wanted)
            {
                StaticMapping? existing = mappings.FirstOrDefault(m =>
                    string.Equals(m.Protocol, "TCP", StringComparison.OrdinalIgnoreCase)
                    && m.External == NatMappings.AnyAddress
                    && m.ExternalPort == port);

                if (existing != null)
                {
                    // A matching mapping made elsewhere is adopted into owned, so it is later
                    // removed like one of ours.
                    if (existing.InternalIp == node.Ip && existing.InternalPort == port)
                    {
                        // Already in place, for example from an earlier run.
                        if (owned.Add(port))
                        {
                            changed = true;
                        }
                        _natActive[port] = node;
                        continue;
                    }

                    // A mapping of ours to another node has been removed above.
                }

                // Within 60 seconds of a failure the port stays on its relay and no new attempt is
                // made.
                if (_natRetryAt.TryGetValue(port, out DateTime retryAt) && DateTime.UtcNow < retryAt)
                {
                    continue;
                }

                try
                {
                    NatNetwork nat = await NatForAsync(node);
                    // The relay for this port is stopped before the mapping is added.
                    if (_active.Remove(port, out Forward? old))
                    {
                        Stop(old);
                    }

                    await NatMappings.AddAsync(nat.Name, node.Ip, port, "TCP");
                    owned.Add(port);
                    _natActive[port] = node;
                    _natRetryAt.Remove(port);
                    _mappingsAt = DateTime.MinValue;
                    changed = true;
                    _log.LogInformation("Port {Port} is forwarded by the Windows NAT to {Node} ({Ip}); visitor addresses are kept", port, node.Name, node.Ip);
                }
                catch (Exception ex)
                {
                    _natRetryAt[port] = DateTime.UtcNow.AddSeconds(60);
                    _log.LogWarning("Port {Port}: Windows NAT mapping failed ({Message}); using the normal forwarding", port, ex.Message);
                    problems.Add(new ForwardDto(port, node.Name,
                        $"Port {port}: the visitor's address could not be kept ({ex.Message.Trim()}). The normal forwarding is used for this port.",
                        false, "relay", "tcp", false));
                }
            }
        }
        catch (Exception ex)
        {
            // Reading the mappings or removing one failed. NatProblem is shown, and any changes to
            // owned in this cycle are not saved.
            _natProblem = ex.Message.Trim();
            _log.LogWarning("Windows NAT forwarding is not available: {Message}", ex.Message);
            return;
        }

        if (changed)
        {
            // Saved sorted, so unchanged sets give the same stored list.
            _forwardStore.Update(s => s with { NatPorts = owned.Order().ToList() });
        }
    }

    /// <summary>
    /// Serves the published UDP ports through static UDP mappings of the Windows NAT.
    /// Mappings of ours that are no longer needed are removed. Other mappings are not touched.
    /// </summary>
    private async Task ReconcileUdpAsync(Dictionary<int, Node> desired, List<ForwardDto> problems, ForwardSettings settings)
    {
        var owned = settings.NatUdpPorts.ToHashSet();
        // Nothing wanted and nothing owned: the NAT is not queried at all.
        if (desired.Count == 0 && owned.Count == 0 && _natUdpActive.Count == 0)
        {
            return;
        }

        // After a general failure, UDP is not tried for 60 seconds.
        if (DateTime.UtcNow < _natUdpBlockedUntil)
        {
            return;
        }

        bool changed = false;
        try
        {
            List<StaticMapping> mappings = await GetMappingsAsync();

            foreach (StaticMapping m in mappings.Where(m => NatMappings.IsAnyAddress(m, "UDP") && owned.Contains(m.ExternalPort)).ToList())
            {
                if (!desired.TryGetValue(m.ExternalPort, out Node? target) || target.Ip != m.InternalIp)
                {
                    await NatMappings.RemoveAsync(m.Nat, m.ExternalPort, "UDP");
                    owned.Remove(m.ExternalPort);
                    _natUdpActive.Remove(m.ExternalPort);
                    _mappingsAt = DateTime.MinValue;
                    changed = true;
                    _log.LogInformation("Removed the NAT mapping of UDP port {Port}", m.ExternalPort);
                }
            }

            foreach (int port in owned.Where(p => !mappings.Any(m => NatMappings.IsAnyAddress(m, "UDP") && m.ExternalPort == p)).ToList())
            {
                owned.Remove(port);
                changed = true;
            }

            foreach (int port in _natUdpActive.Keys.Where(p => !desired.ContainsKey(p)).ToList())
            {
                _natUdpActive.Remove(port);
            }

            foreach ((int port, Node node) in desired)
            {
                StaticMapping? existing = mappings.FirstOrDefault(m =>
                    string.Equals(m.Protocol, "UDP", StringComparison.OrdinalIgnoreCase)
                    && m.External == NatMappings.AnyAddress
                    && m.ExternalPort == port);

                if (existing != null)
                {
                    if (existing.InternalIp == node.Ip && existing.InternalPort == port)
                    {
                        if (owned.Add(port))
                        {
                            changed = true;
                        }
                        _natUdpActive[port] = node;
                        continue;
                    }
                }

                if (_natUdpRetryAt.TryGetValue(port, out DateTime retryAt) && DateTime.UtcNow < retryAt)
                {
                    // While waiting to retry, the port is still reported, with the last error when
                    // one is known.
                    problems.Add(UdpProblem(port, node, _natUdpError.GetValueOrDefault(port) ?? "see the log"));
                    continue;
                }

                try
                {
                    NatNetwork nat = await NatForAsync(node);
                    await NatMappings.AddAsync(nat.Name, node.Ip, port, "UDP");
                    owned.Add(port);
                    _natUdpActive[port] = node;
                    _natUdpRetryAt.Remove(port);
                    _mappingsAt = DateTime.MinValue;
                    changed = true;
                    _log.LogInformation("UDP port {Port} is forwarded by the Windows NAT to {Node} ({Ip})", port, node.Name, node.Ip);
                }
                catch (Exception ex)
                {
                    _natUdpRetryAt[port] = DateTime.UtcNow.AddSeconds(60);
                    _natUdpError[port] = ex.Message.Trim();
                    _log.LogWarning("UDP port {Port}: Windows NAT mapping failed ({Message})", port, ex.Message.Trim());
                    problems.Add(UdpProblem(port, node, ex.Message.Trim()));
                }
            }
        }
        catch (Exception ex)
        {
            _natUdpBlockedUntil = DateTime.UtcNow.AddSeconds(60);
            _log.LogWarning("UDP port forwarding is not available: {Message}", ex.Message.Trim());
        }

        if (changed)
        {
            _forwardStore.Update(s => s with { NatUdpPorts = owned.Order().ToList() });
        }
    }

    private static ForwardDto UdpProblem(int port, Node node, string reason)
        => new(port, node.Name,
            $"UDP port {port} could not be forwarded to node '{node.Name}' ({reason}).",
            false, "nat", "udp", false);

    private async Task ReleaseNatAsync(ForwardSettings settings)
    {
        if (DateTime.UtcNow < _natReleaseRetryAt)
        {
            return;
        }

        try
        {
            var owned = settings.NatPorts.ToHashSet();
            // Read fresh rather than from the cache, because the cache may be stale or null.
            List<StaticMapping> mappings = await NatMappings.ReadMappingsAsync();
            foreach (StaticMapping m in mappings.Where(m => NatMappings.IsAnyAddressTcp(m) && owned.Contains(m.ExternalPort)))
            {
                await NatMappings.RemoveAsync(m.Nat, m.ExternalPort, "TCP");
                _log.LogInformation("Removed the NAT mapping of port {Port}", m.ExternalPort);
            }
            // Cleared only after every removal succeeded. After a failure, NatPorts stays, and the
            // release is tried again after 60 seconds.
            _forwardStore.Update(s => s with { NatPorts = new List<int>() });
            _natActive.Clear();
            _natRetryAt.Clear();
            _mappings = null;
            _natProblem = null;
        }
        catch (Exception ex)
        {
            _natReleaseRetryAt = DateTime.UtcNow.AddSeconds(60);
            _log.LogWarning("Could not remove the NAT mappings: {Message}", ex.Message);
        }
    }

    /// <summary>
    /// Asks a node for the host ports published by its running containers.
    /// Returns null if the node could not be reached. While a node comes back up,
    /// the last poll stays in effect and the forwarding is kept stable.
    /// </summary>
    private async Task<PublishedPorts?> ListPortsAsync(Node node, CancellationToken ct)
    {
        try
        {
            // Ten seconds per poll. Expiry of this timeout falls through to the general catch and
            // counts as a miss; only shutdown cancellation is rethrown.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));

            using DockerClient client = _clients.Create(node, DockerClientFactory.QuickTimeout);
            IList<ContainerListResponse> containers = await client.Containers.ListContainersAsync(
                new ContainersListParameters(), timeout.Token);

            _lastListError.TryRemove(node.Name, out _);

            // Only a host binding makes a port addressable from the outside.
            // Ports without a public port are skipped.
            var bindings = containers.SelectMany(c => c.Ports)
                .Where(p => p.PublicPort > 0).ToList();
            var published = bindings.Where(p => p.IP is not ("127.0.0.1" or "::1")).ToList();
            var tcp = PublicPorts(published, "tcp");
            var loopback = PublicPorts(bindings.Where(p => p.IP == "127.0.0.1"), "tcp");
            loopback.ExceptWith(tcp); // only what is not also open on the network address
            return new PublishedPorts(tcp, PublicPorts(published, "udp"), loopback);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // The Docker API error message is more useful than the
            // "An error occurred sending the request" wrapper.
            string why = (ex.InnerException ?? ex).Message;
            // Logged only when the message changes, so a node that stays down does not log a
            // warning every cycle.
            if (_lastListError.GetValueOrDefault(node.Name) != why)
            {
                _lastListError[node.Name] = why;
                _log.LogWarning("Port forwarding cannot read the containers of node {Node}: {Message}", node.Name, why);
            }
            return null;
        }
    }

    private Forward Start(int port, Node node, bool local, CancellationToken ct)
    {
        TcpListener listener = local ? ListenLocal(port) : Listen(port);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var f = new Forward(port, node, listener, cts, local);
        // Each forward gets its own token, linked to shutdown, so Stop ends just this forward.
        _ = Task.Run(() => AcceptLoopAsync(f), cts.Token);
        return f;
    }

    /// <summary>
    /// The address that only this server can reach. Used for ports that apps of the
    /// host itself publish on localhost: such apps are often built to reject
    /// requests from other addresses.
    /// </summary>
    private static TcpListener ListenLocal(int port)
    {
        // Never the wildcard address: only this server may reach the port.
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        return listener;
    }

    /// <summary>
    /// Listen on both IPv4 and IPv6 when the host supports dual-stack sockets,
    /// otherwise IPv4 only. Clients connecting over IPv6 are then relayed as well.
    /// </summary>
    private static TcpListener Listen(int port)
    {
        try
        {
            var listener = new TcpListener(IPAddress.IPv6Any, port);
            // DualMode must be set before Start.
            listener.Server.DualMode = true;
            listener.Start();
            return listener;
        }
        catch (SocketException ex) when (ex.SocketErrorCode is SocketError.OperationNotSupported or SocketError.AddressFamilyNotSupported)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            return listener;
        }
    }

    private static void Stop(Forward f)
    {
        // Cancel first, so the accept loop treats the failed accept as a stop and exits.
        f.Cts.Cancel();
        try { f.Listener.Stop(); } catch { /* already stopped */ }
        f.Cts.Dispose();
    }

    private async Task AcceptLoopAsync(Forward f)
    {
        while (!f.Cts.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await f.Listener.AcceptTcpClientAsync(f.Cts.Token);
            }
            catch
            {
                break; // listener stopped or cancelled
            }

            // One task per connection, so a slow connection does not block further accepts.
            _ = Task.Run(() => RelayAsync(client, f), f.Cts.Token);
        }
    }

    private async Task RelayAsync(TcpClient client, Forward f)
    {
        using (client)
        using (var upstream = new TcpClient())
        {
            try
            {
                client.NoDelay = upstream.NoDelay = true;
                try
                {
                    using var connect = CancellationTokenSource.CreateLinkedTokenSource(f.Cts.Token);
                    // Ten seconds to connect. When the forward is being stopped, no error is
                    // recorded.
                    connect.CancelAfter(TimeSpan.FromSeconds(10));
                    await upstream.ConnectAsync(f.Node.Ip, f.Port, connect.Token);
                }
                catch (Exception ex) when (!f.Cts.IsCancellationRequested)
                {
                    f.LastError = $"Port {f.Port}: cannot connect to {f.Node.Ip}:{f.Port} on node '{f.Node.Name}' " +
                        $"({(ex is OperationCanceledException ? "timed out" : ex.Message)}). Is the container running and listening?";
                    return;
                }

                NetworkStream a = client.GetStream();
                NetworkStream b = upstream.GetStream();
                // Both directions run at once. copied[0] is visitor-to-node bytes and copied[1] is
                // node-to-visitor bytes.
                long[] copied = await Task.WhenAll(
                    CopyAsync(a, b, upstream.Client, f.Cts.Token),
                    CopyAsync(b, a, client.Client, f.Cts.Token));

                // A container accepts the connection, then drops it before any response.
                // That looks like a hang to the visitor, so explain it instead.
                f.LastError = copied[0] > 0 && copied[1] == 0
                    ? $"Port {f.Port}: node '{f.Node.Name}' accepted the connection but sent no data. " +
                      "The service in the container is probably not ready yet or not listening on that port."
                    : null;
            }
            catch
            {
                // Connection closed or timed out; nothing to do.
            }
        }
    }

    private static async Task<long> CopyAsync(Stream from, Stream to, Socket target, CancellationToken ct)
    {
        long total = 0;
        // 80 KiB per direction, so about 160 KiB per open connection.
        var buf = new byte[81920];
        try
        {
            int n;
            while ((n = await from.ReadAsync(buf, ct)) > 0)
            {
                await to.WriteAsync(buf.AsMemory(0, n), ct);
                total += n;
            }
        }
        catch
        {
            // Connection closed or cancelled.
        }

        try
        {
            // Half-close passes end-of-stream on to the other side, so the opposite copy can
            // finish.
            target.Shutdown(SocketShutdown.Send);
        }
        catch
        {
            // Already shut down or the peer is gone.
        }
        return total;
    }

    private sealed record Forward(int Port, Node Node, TcpListener Listener, CancellationTokenSource Cts, bool Local)
    {
        /// <summary>
        /// Last problem seen on a connection (for example: the container accepts
        /// connections but never answers). Read by the UI, null when no
        /// problem has been seen.
        /// </summary>
        public volatile string? LastError;
    }

    /// <summary>Public ports of the given type among the given port bindings.</summary>
    internal static HashSet<int> PublicPorts(IEnumerable<Port> ports, string type)
        => ports.Where(p => string.Equals(p.Type, type, StringComparison.OrdinalIgnoreCase))
            .Select(p => (int)p.PublicPort).ToHashSet();
}
