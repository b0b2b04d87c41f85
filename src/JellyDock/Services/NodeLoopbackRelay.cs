/*
 * Keeps one relay container per node in step with a wanted set of ports. Each poll calls Ensure,
 * which builds a key from the node address and the sorted ports. Ensure returns at once if that
 * key is already applied, a failure backoff is still running, or an apply for the node is already
 * in progress. Otherwise it starts ApplyAsync in the background. ApplyAsync inspects the existing
 * container and then removes it, keeps it, or replaces it with a new host-network container whose
 * port label holds the key. The three dictionaries are keyed by node name, ignoring case.
 */
using System.Collections.Concurrent;
using Docker.DotNet;
using Docker.DotNet.Models;

namespace JellyDock.Services;

// One helper container per node, in the host network namespace: it listens on the node address
// for the given ports and forwards each to the same port on loopback. The container carries a label
// with the set of ports it was started with, so it is only recreated when that set changes.
public class NodeLoopbackRelay
{
    private readonly DockerClientFactory _factory;
    private readonly ILogger<NodeLoopbackRelay> _log;

    public const string ContainerName = "jellydock-loopback-relay";
    private const string Image = "nginx";
    private const string Tag = "1.27-alpine";
    private const string KeyLabel = "jellydock.ports";

    /// <summary>
    /// Holds the last key that was applied successfully for each node name.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _applied = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the earliest time a node may be tried again after a failed apply.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _retryAt = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a set of node names with an apply in progress; the byte value is unused.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _busy = new(StringComparer.OrdinalIgnoreCase);

    public NodeLoopbackRelay(DockerClientFactory factory, ILogger<NodeLoopbackRelay> log)
    {
        _factory = factory;
        _log = log;
    }

    // Called on every poll. No-op when nothing changed; otherwise applied in a separate task.
    public void Ensure(Node node, IReadOnlyCollection<int> ports)
    {
        var key = node.Ip + "|" + string.Join(',', ports.Order());
        if (_applied.TryGetValue(node.Name, out var applied) && applied == key)
        {
            return;
        }

        // This check runs after the key comparison, so even a changed port set waits until the
        // 60-second backoff ends.
        if (_retryAt.TryGetValue(node.Name, out var retryAt) && DateTime.UtcNow < retryAt)
        {
            return;
        }

        // TryAdd is atomic, so at most one background apply runs per node. Polls that arrive
        // meanwhile return and are handled on a later poll.
        if (!_busy.TryAdd(node.Name, 0))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await ApplyAsync(node, ports.Order().ToList(), key);
                _applied[node.Name] = key;
                _retryAt.TryRemove(node.Name, out _);
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed here, so the discarded task never faults.
                _retryAt[node.Name] = DateTime.UtcNow.AddSeconds(60);
                _log.LogWarning("Could not set up the helper for localhost-only ports on node {Node}: {Message}",
                    node.Name, (ex.InnerException ?? ex).Message);
            }
            finally
            {
                // Released in finally so the next poll can try again, whether the apply succeeded
                // or failed.
                _busy.TryRemove(node.Name, out _);
            }
        });
    }

    // Config is passed via an environment variable; the container's shell writes it to a file before starting nginx.
    private static string NginxConfig(string nodeIp, List<int> ports) =>
        "worker_processes 1;\npid /tmp/nginx.pid;\nerror_log /dev/stderr warn;\nevents { worker_connections 1024; }\nstream {\n" +
        string.Concat(ports.Select(p => $"  server {{ listen {nodeIp}:{p}; proxy_pass 127.0.0.1:{p}; }}\n")) +
        "}\n";

    private async Task ApplyAsync(Node node, List<int> ports, string key)
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var ct = cts.Token;
        using var client = _factory.Create(node, TimeSpan.FromMinutes(3));

        ContainerInspectResponse? current = null;
        try
        {
            // A missing container leaves current null.
            current = await client.Containers.InspectContainerAsync(ContainerName, ct);
        }
        catch (DockerContainerNotFoundException)
        {
        }

        // An empty port set means no relay is needed, so any existing container is removed.
        if (ports.Count == 0)
        {
            if (current is not null)
            {
                await RemoveAsync(client, ct);
            }

            return;
        }

        // The container is reused when it is running and labeled with the same key. This holds
        // even after a process restart clears _applied, so the container isn't recreated.
        if (current is { State.Running: true }
            && current.Config.Labels is { } labels
            && labels.TryGetValue(KeyLabel, out var ours) && ours == key)
        {
            return;
        }

        try
        {
            // The image is pulled only when it is absent locally.
            await client.Images.InspectImageAsync($"{Image}:{Tag}", ct);
        }
        catch (DockerImageNotFoundException)
        {
            string? error = null;
            // Pull errors come as progress messages, not exceptions. The last one is kept and
            // thrown afterwards.
            await client.Images.CreateImageAsync(new ImagesCreateParameters { FromImage = Image, Tag = Tag }, null,
                new InlineProgress<JSONMessage>(m => { if (!string.IsNullOrEmpty(m.ErrorMessage)) { error = m.ErrorMessage; } }), ct);
            if (error is not null)
            {
                throw new InvalidOperationException($"Could not pull {Image}:{Tag}: {error}");
            }
        }

        // The old container is removed only after the image is available, so a failed pull leaves
        // the existing relay running.
        if (current is not null)
        {
            await RemoveAsync(client, ct);
        }

        // Host networking lets the relay listen on the node address and reach the host's loopback.
        // The Always restart policy restarts the container whenever it stops.
        var created = await client.Containers.CreateContainerAsync(new CreateContainerParameters
        {
            Name = ContainerName,
            Image = $"{Image}:{Tag}",
            Env = new List<string> { "JD_CONF=" + NginxConfig(node.Ip, ports) },
            Cmd = new List<string>
            {
                "sh", "-c",
                "printf '%s' \"$JD_CONF\" > /tmp/jd-nginx.conf && exec nginx -c /tmp/jd-nginx.conf -g 'daemon off;'",
            },
            Labels = new Dictionary<string, string> { ["jellydock.internal"] = "true", [KeyLabel] = key },
            HostConfig = new HostConfig
            {
                NetworkMode = "host",
                RestartPolicy = new RestartPolicy { Name = RestartPolicyKind.Always },
            },
        }, ct);
        await client.Containers.StartContainerAsync(created.ID, new ContainerStartParameters(), ct);
        _log.LogInformation("Localhost-only ports on node {Node}: {Ports}", node.Name, string.Join(", ", ports));
    }

    private static async Task RemoveAsync(DockerClient client, CancellationToken ct)
    {
        try
        {
            // Force removes a running container too. A not-found error is ignored, so removing a
            // container that doesn't exist succeeds.
            await client.Containers.RemoveContainerAsync(ContainerName,
                new ContainerRemoveParameters { Force = true }, ct);
        }
        catch (DockerContainerNotFoundException)
        {
        }
    }
}
