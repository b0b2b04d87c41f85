using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Docker.DotNet;
using Docker.DotNet.Models;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>
/// Event names that can be forwarded to a webhook.
/// </summary>
public static class WebhookEvents
{
    public const string NodeOffline = "node.offline";
    public const string NodeOnline = "node.online";
    public const string ContainerCrashed = "container.crashed";
    public const string ContainerStopped = "container.stopped";
    public const string ContainerStarted = "container.started";
    public const string Test = "test";

    /// <summary>
    /// Test is left out because it is sent only by TestAsync and never emitted by the monitor.
    /// </summary>
    public static readonly string[] All =
        [NodeOffline, NodeOnline, ContainerCrashed, ContainerStopped, ContainerStarted];

    public static readonly string[] Formats = ["generic", "discord", "slack"];
}

/// <summary>
/// Watches every node and sends outbound webhooks when something goes wrong:
/// a container crashes, exits unexpectedly or loops in its restart cycle, or a node goes offline.
///
/// The design goal is to never flood anyone. A crash is reported at most once per
/// cooldown for the same container. Deliveries are attempted up to three times, so a
/// receiver that is briefly unavailable still gets the event.
/// </summary>
public partial class WebhookService : BackgroundService
{
    private readonly NodeStore _nodes;
    private readonly HyperVService _hyperV;
    private readonly DockerClientFactory _factory;
    private readonly WebhookStore _store;
    private readonly ILogger<WebhookService> _log;

    /// <summary>How often nodes are checked.</summary>
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Minimum gap between two crash reports for the same container,
    /// so a crash loop is not reported every few seconds.
    /// </summary>
    private static readonly TimeSpan CrashCooldown = TimeSpan.FromMinutes(10);

    /// <summary>How long a self-initiated stop, start or restart suppresses the event.</summary>
    private static readonly TimeSpan ExpectedWindow = TimeSpan.FromMinutes(2);

    /// <summary>This many failed Docker calls in a row count as Docker being down rather than a blip.</summary>
    private const int DockerFailuresBeforeOffline = 3;

    /// <summary>Number of log lines sent with a crash report.</summary>
    private const int LogLines = 60;

    /// <summary>Client for outbound deliveries, with a 10 s timeout.</summary>
    private readonly HttpClient _http;

    private enum NodeStatus { Unknown, Online, Offline, DockerDown }

    private sealed class Watch
    {
        public NodeStatus Status = NodeStatus.Unknown;
        public int DockerFailures;
        public readonly Dictionary<string, Seen> Containers = new();
    }

    private sealed class Seen
    {
        public string State = "";
        public DateTime LastCrash = DateTime.MinValue;
    }

    private readonly Dictionary<string, Watch> _watch = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Node/container keys from actions JellyDock did itself, so its own stops and starts are not reported as crashes.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _expected = new();

    /// <summary>Remembers that an action in JellyDock caused a container or node change, for context in reports.</summary>
    public void NoteExpected(string node, string containerId = "") =>
        _expected[ExpectedKey(node, containerId)] = DateTime.UtcNow;

    /// <summary>
    /// The note is removed even when it is stale, so one NoteExpected covers at most one event. A
    /// note older than ExpectedWindow returns false.
    /// </summary>
    private bool TakeExpected(string node, string containerId = "") =>
        _expected.TryRemove(ExpectedKey(node, containerId), out var at) && DateTime.UtcNow - at < ExpectedWindow;

    /// <summary>
    /// The node is lowercased to match the case-insensitive node lookups. An empty id is the
    /// node-level key.
    /// </summary>
    private static string ExpectedKey(string node, string id) => node.ToLowerInvariant() + "|" + id;

    private readonly object _deliveriesLock = new();
    private readonly List<Delivery> _deliveries = [];

    public WebhookService(NodeStore nodes, HyperVService hyperV, DockerClientFactory factory, WebhookStore store,
        IOptions<JellyDockOptions> options, ILogger<WebhookService> log)
    {
        _nodes = nodes;
        _hyperV = hyperV;
        _factory = factory;
        _store = store;
        _log = log;
        _http = SafeHttp.Create(nodes, TimeSpan.FromSeconds(10), options.Value.DockerPort);
    }

    /// <summary>Recent deliveries and their results, newest first.</summary>
    public IReadOnlyList<Delivery> Recent()
    {
        // Returns a copy taken under the lock, so callers can iterate while deliveries are being
        // recorded.
        lock (_deliveriesLock) return _deliveries.AsEnumerable().Reverse().ToList();
    }

    // ------------------------------------------------------------------ test

    /// <summary>Sends a sample event and returns the outcome, for the settings page.</summary>
    public async Task<Delivery> TestAsync(Webhook webhook)
    {
        var ev = new WebhookEvent(
            WebhookEvents.Test, DateTime.UtcNow, "ExampleNode", "192.168.100.10",
            "0123456789ab", "example-container", "nginx:latest",
            "This is a test message from JellyDock.", 1, false, false,
            "example log line 1\nexample log line 2");
        // A single attempt without Matches, so it also reaches disabled or unsubscribed hooks.
        var d = await SendOnceAsync(webhook, ev);
        Record(d);
        return d;
    }

    // ------------------------------------------------------------------ watching

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try { await CheckAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { _log.LogError(ex, "Webhook monitor cycle failed"); }
                // The delay comes after each cycle, so a slow cycle lengthens the gap between
                // cycles rather than overlapping them.
                await Task.Delay(Interval, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task CheckAsync(CancellationToken ct)
    {
        // Nothing to do when no webhook can receive the result.
        if (!_store.All().Any(w => w.Enabled))
        {
            // Clearing resets every node to Unknown and forgets every container. When a hook is
            // enabled again, the first cycle only records state and does not report anything that
            // changed while nothing was listening.
            _watch.Clear();
            return;
        }

        var states = await _hyperV.GetStatesAsync();
        var nodes = _nodes.All().Where(n => states.ContainsKey(n.Name)).ToList();

        // Forget nodes that were deleted.
        foreach (var gone in _watch.Keys.Where(k => nodes.All(n => !n.Name.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList())
            _watch.Remove(gone);

        foreach (var node in nodes)
        {
            if (!_watch.TryGetValue(node.Name, out var w)) _watch[node.Name] = w = new();
            var state = states[node.Name];

            // --- the VM itself got off ---
            if (!state.Equals("Running", StringComparison.OrdinalIgnoreCase))
            {
                // Only a transition away from Online or DockerDown is reported. Unknown (first
                // check) and a repeated Offline become Offline silently.
                if (w.Status is NodeStatus.Online or NodeStatus.DockerDown)
                    Emit(NodeEvent(WebhookEvents.NodeOffline, node, "The VM is " + state + ".", TakeExpected(node.Name)));
                w.Status = NodeStatus.Offline;
                w.DockerFailures = 0;
                // Forgetting the containers means they are first sightings when the node returns,
                // so they are not reported as started.
                w.Containers.Clear();
                continue;
            }

            // --- the VM is running, check Docker ---
            DockerClient? client = null;
            List<ContainerListResponse> containers;
            try
            {
                client = _factory.Create(node, DockerClientFactory.QuickTimeout);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // This 5 s cap is linked to ct, so shutdown still cancels the call while a hung
                // daemon cannot stall the cycle for every node.
                timeout.CancelAfter(TimeSpan.FromSeconds(5));
                containers = (await client.Containers.ListContainersAsync(
                    new ContainersListParameters { All = true }, timeout.Token)).ToList();
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                client?.Dispose();
                throw;
            }
            catch (Exception ex)
            {
                client?.Dispose();
                // Only an Online node is reported as Docker-down, on the third failure in a row.
                // At the 5 s interval that is about 10 s after the first failure, plus call time.
                // A node that has never reached Docker stays Unknown, and its later success sends
                // no NodeOnline.
                if (++w.DockerFailures >= DockerFailuresBeforeOffline && w.Status == NodeStatus.Online)
                {
                    Emit(NodeEvent(WebhookEvents.NodeOffline, node,
                        "The VM is running but Docker is not reachable at " + node.Ip + ": " + ex.Message, false));
                    w.Status = NodeStatus.DockerDown;
                    w.Containers.Clear();
                }
                continue;
            }
            // The client is disposed only after CheckContainersAsync, which still uses it for
            // inspect and log calls.
            using (client)
            {
                w.DockerFailures = 0;
                // This check excludes Unknown, so a node seen for the first time never produces
                // NodeOnline.
                if (w.Status is NodeStatus.Offline or NodeStatus.DockerDown)
                    Emit(NodeEvent(WebhookEvents.NodeOnline, node, "The VM is running and Docker is reachable again.", TakeExpected(node.Name)));
                w.Status = NodeStatus.Online;
                await CheckContainersAsync(client, node, w, containers, ct);
            }
        }
    }

    private async Task CheckContainersAsync(DockerClient client, Node node, Watch w,
        List<ContainerListResponse> containers, CancellationToken ct)
    {
        // Forget containers that no longer exist.
        foreach (var gone in w.Containers.Keys.Where(k => containers.All(c => c.ID != k)).ToList())
            w.Containers.Remove(gone);

        foreach (var c in containers)
        {
            // First sighting only records the state: the watcher may start while
            // containers are already broken and should not report history.
            if (!w.Containers.TryGetValue(c.ID, out var seen)) { w.Containers[c.ID] = new Seen { State = c.State }; continue; }
            if (seen.State == c.State) continue;

            var previous = seen.State;
            // The state is stored before the handlers run, so if a handler throws, this transition
            // is not retried on the next cycle and is reported at most once.
            seen.State = c.State;
            try
            {
                // Other transitions, such as created to running or running to paused, send
                // nothing.
                if (c.State is "exited" or "dead"
                    && previous is "running" or "restarting" or "paused")
                {
                    await OnExitedAsync(client, node, c, seen, ct);
                }
                else if (c.State == "restarting" && previous == "running")
                {
                    // The container crashed and Docker has started restarting it.
                    await OnRestartLoopAsync(client, node, c, seen, ct);
                }
                else if (c.State == "running" && previous is "exited" or "dead")
                {
                    Emit(ContainerEvent(WebhookEvents.ContainerStarted, node, c,
                        "The container is running again.", null, null, TakeExpected(node.Name, c.ID), null));
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Could not build the webhook event for container {Container}", c.ID);
            }
        }
    }

    private async Task OnExitedAsync(DockerClient client, Node node, ContainerListResponse c, Seen seen, CancellationToken ct)
    {
        var inspect = await client.Containers.InspectContainerAsync(c.ID, ct);
        var code = inspect.State.ExitCode;
        var oom = inspect.State.OOMKilled;
        var expected = TakeExpected(node.Name, c.ID);

        // exit code 0 with no OOM is a normal, clean exit (for example via `docker stop --time`
        // following the graceful path, or the process exiting on its own after finishing work).
        // Report it as stopped rather than crashed and skip the log fetch.
        bool crashed = !expected && (code != 0 || oom);

        string type;
        string reason;
        if (expected)
        {
            type = WebhookEvents.ContainerStopped;
            reason = "Stopped from JellyDock.";
        }
        else if (!crashed)
        {
            type = WebhookEvents.ContainerStopped;
            reason = "The container exited normally (exit code 0).";
        }
        else
        {
            // The cooldown applies only to crashes. LastCrash is shared with OnRestartLoopAsync,
            // so a restart-loop report also silences an exit crash for 10 minutes. A crash inside
            // the cooldown sends nothing at all, not even a stopped event. MinValue lets the first
            // crash through.
            if (DateTime.UtcNow - seen.LastCrash < CrashCooldown) return;
            seen.LastCrash = DateTime.UtcNow;
            type = WebhookEvents.ContainerCrashed;
            reason = $"The container exited with code {code}{ExitCodeHint(code)}"
                   + (oom ? "; it was killed because it ran out of memory" : "")
                   + (string.IsNullOrWhiteSpace(inspect.State.Error) ? "." : ". Docker reports: " + inspect.State.Error);
        }
        var logText = crashed
            ? await TailAsync(client, c.ID, inspect.Config?.Tty ?? false, ct)
            : null;
        Emit(ContainerEvent(type, node, c, reason, code, oom, expected, logText));
    }

    private async Task OnRestartLoopAsync(DockerClient client, Node node, ContainerListResponse c, Seen seen, CancellationToken ct)
    {
        // The cooldown is checked before inspecting, so a suppressed loop costs no Docker call. No
        // expected note is consumed here.
        if (DateTime.UtcNow - seen.LastCrash < CrashCooldown) return;
        seen.LastCrash = DateTime.UtcNow;
        var inspect = await client.Containers.InspectContainerAsync(c.ID, ct);
        var code = inspect.State.ExitCode;
        var reason = $"Restart loop: the container crashed and Docker is restarting it "
                   + $"(last exit code {code}{ExitCodeHint(code)}, {inspect.RestartCount} restarts so far).";
        Emit(ContainerEvent(WebhookEvents.ContainerCrashed, node, c, reason, code, inspect.State.OOMKilled,
            false, await TailAsync(client, c.ID, inspect.Config?.Tty ?? false, ct)));
    }

    /// <summary>Short explanation for well-known exit codes; empty for anything else.</summary>
    private static string ExitCodeHint(long code) => code switch
    {
        126 => " (command not executable)",
        127 => " (command not found)",
        137 => " (SIGKILL: killed, often by the out-of-memory killer or docker kill)",
        139 => " (SIGSEGV: segmentation fault)",
        143 => " (SIGTERM)",
        _ => "",
    };

    private async Task<string> TailAsync(DockerClient client, string id, bool tty, CancellationToken ct)
    {
        try
        {
            using var stream = await client.Containers.GetContainerLogsAsync(id, tty,
                new ContainerLogsParameters { ShowStdout = true, ShowStderr = true, Timestamps = true, Tail = LogLines.ToString() }, ct);
            var text = new StringBuilder();
            var buf = new byte[8192];
            var decoder = Encoding.UTF8.GetDecoder();
            // The decoder keeps a multi-byte character that is split across reads. The buffer
            // leaves room for every byte plus characters completed from bytes carried over from
            // the previous read.
            var chars = new char[buf.Length + 4];
            while (true)
            {
                var r = await stream.ReadOutputAsync(buf, 0, buf.Length, ct);
                if (r.EOF) break;
                // The stdout and stderr chunks are appended in arrival order, without marking
                // which stream each came from.
                text.Append(chars, 0, decoder.GetChars(buf, 0, r.Count, chars, 0));
            }
            // Removes terminal colour and cursor sequences such as ESC[31m, because receivers show
            // raw text.
            var log = AnsiRegex().Replace(text.ToString(), "").TrimEnd();
            // Keep the tail: the most recent lines are the interesting ones.
            return log.Length > 8000 ? log[^8000..] : log;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed log fetch becomes text in the report, so the event is still sent.
            return "(log not available: " + ex.Message + ")";
        }
    }

    [GeneratedRegex("\\x1B\\[[0-9;?]*[A-Za-z]")]
    private static partial Regex AnsiRegex();

    // ------------------------------------------------------------------ delivery

    private static WebhookEvent NodeEvent(string type, Node node, string reason, bool expected) =>
        new(type, DateTime.UtcNow, node.Name, node.Ip, null, null, null,
            expected ? reason + " (caused by an action in JellyDock)" : reason, null, null, expected, null);

    private static WebhookEvent ContainerEvent(string type, Node node, ContainerListResponse c,
        string reason, long? code, bool? oom, bool expected, string? logText) =>
        new(type, DateTime.UtcNow, node.Name, node.Ip, c.ID,
            c.Names.FirstOrDefault()?.TrimStart('/') ?? c.ID[..12], c.Image, reason, code, oom, expected, logText);

    private void Emit(WebhookEvent ev)
    {
        _log.LogInformation("Webhook event {Event}: {Subject}: {Reason}", ev.Type, Subject(ev), ev.Reason);

        // Hooks subscribe to specific events, so each one gets its own delivery and result.
        foreach (var hook in _store.All().Where(h => Matches(h, ev)))
            _ = Task.Run(() => DeliverAsync(hook, ev));
    }

    private static bool Matches(Webhook h, WebhookEvent ev)
    {
        // Hooks are reread on every event, so settings changes apply immediately. Test is never in
        // All, so it only reaches hooks through TestAsync.
        if (!h.Enabled || !h.Events.Contains(ev.Type)) return false;
        if (ev.Expected && h.IgnoreExpected) return false;
        // An empty Nodes or Containers list means all. Node events have no container name, so
        // container filters never exclude them.
        if (h.Nodes.Count > 0 && !h.Nodes.Any(n => n.Equals(ev.Node, StringComparison.OrdinalIgnoreCase))) return false;
        if (ev.ContainerName != null && h.Containers.Count > 0
            && !h.Containers.Any(p => Glob(p, ev.ContainerName))) return false;
        return true;
    }

    private static bool Glob(string pattern, string text) =>
        Regex.IsMatch(text, "^" + Regex.Escape(pattern.Trim()).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);

    /// <summary>
    /// Sends one event, trying up to three times over several seconds so a receiver
    /// that is briefly unavailable still gets it.
    /// </summary>
    private async Task DeliverAsync(Webhook hook, WebhookEvent ev)
    {
        Delivery? last = null;
        // Attempts start at about 0, 2 and 12 s, each allowed up to 10 s. Only the final attempt
        // is recorded.
        foreach (var wait in new[] { 0, 2, 10 })
        {
            if (wait > 0) await Task.Delay(TimeSpan.FromSeconds(wait));
            last = await SendOnceAsync(hook, ev);
            if (last.Ok) break;
        }
        // The loop always runs at least once, so last is set.
        Record(last!);
    }

    private async Task<Delivery> SendOnceAsync(Webhook hook, WebhookEvent ev)
    {
        int? status = null;
        string? error = null;
        try
        {
            var body = BuildBody(hook, ev);
            using var req = new HttpRequestMessage(HttpMethod.Post, hook.Url)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            // Lets a receiver that knows the body shape vary per event without parsing it.
            req.Headers.TryAddWithoutValidation("X-JellyDock-Event", ev.Type);
            if (!string.IsNullOrEmpty(hook.Secret))
            {
                // The HMAC covers exactly the UTF-8 body bytes sent. The header is "sha256="
                // followed by lowercase hex.
                var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(hook.Secret), Encoding.UTF8.GetBytes(body));
                req.Headers.TryAddWithoutValidation("X-JellyDock-Signature", "sha256=" + Convert.ToHexString(mac).ToLowerInvariant());
            }
            using var res = await _http.SendAsync(req);
            status = (int)res.StatusCode;
            if (!res.IsSuccessStatusCode)
                error = $"HTTP {status}: " + Truncate(await res.Content.ReadAsStringAsync(), 200);
        }
        catch (Exception ex)
        {
            // No token is passed to SendAsync, so a cancellation here is the client's own timeout.
            error = ex is TaskCanceledException ? "Timed out after 10 s." : ex.Message;
        }
        // Any non-2xx status counts as a failure and is retried.
        return new Delivery(DateTime.UtcNow, hook.Id, hook.Name, ev.Type, Subject(ev), error == null, status, error);
    }

    private void Record(Delivery d)
    {
        if (!d.Ok) _log.LogWarning("Webhook {Name} failed for {Event}: {Error}", d.WebhookName, d.Event, d.Error);
        lock (_deliveriesLock)
        {
            _deliveries.Add(d);
            // Keeps the newest 100. Recent reverses them so the newest comes first.
            if (_deliveries.Count > 100) _deliveries.RemoveRange(0, _deliveries.Count - 100);
        }
    }

    /// <summary>Short label used in the log and in deliveries.</summary>
    private static string Subject(WebhookEvent ev) =>
        ev.ContainerName != null ? ev.ContainerName + " on " + ev.Node : ev.Node;

    private static string Truncate(string s, int n) => s.Length <= n ? s : s[..n] + "…";

    // ------------------------------------------------------------------ bodies

    /// <summary>
    /// <c>generic</c> is one JSON object for every event. <c>discord</c> and <c>slack</c> are
    /// the chat services' own incoming-webhook shapes with a short formatted message, for
    /// people who just want a notification without writing a receiver.
    /// </summary>
    private static string BuildBody(Webhook hook, WebhookEvent ev)
    {
        // The comparison is case-sensitive. Every format except generic and discord gets the Slack
        // shape.
        if (hook.Format == "generic")
            return JsonSerializer.Serialize(new
            {
                type = ev.Type,
                time = ev.Time,
                server = Environment.MachineName,
                node = new { name = ev.Node, ip = ev.NodeIp },
                container = ev.ContainerName == null ? null : new { id = ev.ContainerId, name = ev.ContainerName, image = ev.Image },
                reason = ev.Reason,
                exitCode = ev.ExitCode,
                oomKilled = ev.OomKilled,
                expected = ev.Expected,
                log = ev.Log,
            }, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });

        var (icon, title) = ev.Type switch
        {
            WebhookEvents.NodeOffline => ("🔴", "Node " + ev.Node + " is offline"),
            WebhookEvents.NodeOnline => ("🟢", "Node " + ev.Node + " is back online"),
            WebhookEvents.ContainerCrashed => ("💥", "Container " + ev.ContainerName + " crashed on " + ev.Node),
            WebhookEvents.ContainerStopped => ("⏹", "Container " + ev.ContainerName + " stopped on " + ev.Node),
            WebhookEvents.ContainerStarted => ("▶", "Container " + ev.ContainerName + " is running again on " + ev.Node),
            _ => ("🔔", "JellyDock test webhook"),
        };
        var message = $"{icon} **{title}**\n{ev.Reason}";
        if (!string.IsNullOrWhiteSpace(ev.Log))
        {
            var tail = ev.Log.Length <= 1200 ? ev.Log : ev.Log[^1200..];
            // The three backticks are replaced so a log line cannot close the code fence early.
            message += "\n```\n" + tail.Replace("```", "'''") + "\n```";
        }
        // Both services cap message length.
        if (message.Length > 1900) message = message[..1890] + "\n```";

        return hook.Format == "discord"
            ? JsonSerializer.Serialize(new { username = "JellyDock", content = message })
            : JsonSerializer.Serialize(new { text = message.Replace("**", "*") });
    }
}
