/*
 * Enforces the plan's total vCPU limit on the managed Hyper-V nodes about once a minute, after a
 * 30-second start delay. A persisted per-node baseline, shared under _lock with Record, holds the
 * accepted counts. Each check accepts new, lowered or within-limit counts into that baseline and
 * flags the other raised nodes. A flagged node gets a grace timer in _since and is stopped once
 * Grace expires while it still runs. The resulting alert list is published through Alerts and
 * IsBlocked.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>
/// Watches the virtual CPU counts of the managed nodes. Each node's count is compared with
/// the count JellyDock last recorded for it. A raised count is accepted while the plan's
/// vCPU limit still holds for all nodes together; otherwise the node is reported and, once
/// <see cref="Grace"/> has passed, shut down.
/// </summary>
public class VCpuEnforcer : BackgroundService
{
    public static readonly TimeSpan Grace = TimeSpan.FromMinutes(10);

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(60);

    private readonly IOptions<JellyDockOptions> _opts;
    private readonly NodeStore _nodes;
    private readonly HyperVService _hyperV;
    private readonly LicenseService _license;
    private readonly ILogger<VCpuEnforcer> _log;
    private readonly object _lock = new();
    /// <summary>
    /// Loaded lazily from the JSON file by Baseline() and only touched under _lock.
    /// </summary>
    private Dictionary<string, int>? _baseline;
    /// <summary>
    /// When each currently raised node was first seen raised; a node absent from one check's raised
    /// set loses its entry and later starts a fresh grace period.
    /// </summary>
    private readonly Dictionary<string, DateTime> _since =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Replaced as a whole list on each check, so readers of Alerts and IsBlocked never see a
    /// half-built list.
    /// </summary>
    private volatile IReadOnlyList<VCpuAlert> _alerts = Array.Empty<VCpuAlert>();

    public VCpuEnforcer(IOptions<JellyDockOptions> opts, NodeStore nodes,
        HyperVService hyperV, LicenseService license, ILogger<VCpuEnforcer> log)
    {
        _opts = opts; _nodes = nodes; _hyperV = hyperV; _license = license; _log = log;
    }

    private string FilePath => Path.Combine(_opts.Value.VmPath, "vcpu-baseline.json");

    public IReadOnlyList<VCpuAlert> Alerts => _alerts;

    /// <summary>
    /// True for any node with a current alert, including one already stopped.
    /// </summary>
    public bool IsBlocked(string node) =>
        _alerts.Any(a => a.Node.Equals(node, StringComparison.OrdinalIgnoreCase));

    /// <summary>The count JellyDock itself last gave a node.</summary>
    public void Record(string node, int cpus)
    {
        lock (_lock) { Baseline()[node] = cpus; Save(); }
    }

    private Dictionary<string, int> Baseline()
    {
        // Callers hold _lock. An unreadable or corrupt file yields an empty baseline, so every
        // node is re-baselined at its current count.
        if (_baseline != null) return _baseline;
        try
        {
            // The deserialized dictionary is copied so node lookups ignore case, matching _since.
            _baseline = File.Exists(FilePath)
                ? new Dictionary<string, int>(
                    JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(FilePath))
                    ?? new(), StringComparer.OrdinalIgnoreCase)
                : new(StringComparer.OrdinalIgnoreCase);
        }
        catch { _baseline = new(StringComparer.OrdinalIgnoreCase); }
        return _baseline;
    }

    private void Save()
    {
        Directory.CreateDirectory(_opts.Value.VmPath);
        // Writes _baseline, so Baseline() must have run first, as both callers ensure.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(_baseline));
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), ct);
            while (!ct.IsCancellationRequested)
            {
                // A failed check is logged and the loop continues; only cancellation ends it.
                try { await CheckAsync(ct); }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { _log.LogWarning("vCPU check failed: {Message}", ex.Message); }
                await Task.Delay(Interval, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task CheckAsync(CancellationToken ct)
    {
        var effective = _license.Current();
        // While the license is unverified nothing is enforced and the baseline is left unchanged.
        if (effective.State == "unverified")
        {
            _alerts = Array.Empty<VCpuAlert>();
            _since.Clear();
            return;
        }

        var counts = await _hyperV.GetCpuCountsAsync();
        var states = await _hyperV.GetStatesAsync();
        // Only nodes Hyper-V reports a count for are checked and summed into total.
        var managed = _nodes.All().Where(n => counts.ContainsKey(n.Name)).ToList();
        int total = managed.Sum(n => counts[n.Name]);
        var max = effective.Plan.MaxVCpus;

        var raised = new List<(Node Node, int Cpus)>();
        lock (_lock)
        {
            var baseline = Baseline();
            bool changed = false;
            foreach (var n in managed)
            {
                int cpus = counts[n.Name];
                // A node seen for the first time is baselined at its current count without a limit
                // check.
                if (!baseline.TryGetValue(n.Name, out int baselined))
                {
                    baseline[n.Name] = cpus; changed = true; continue;
                }
                // Lowered counts are always accepted as the new baseline.
                if (cpus < baselined) { baseline[n.Name] = cpus; changed = true; continue; }
                if (cpus == baselined) continue;
                // The limit applies to the sum of all nodes, raised ones included: with max 16, A
                // raised from 4 to 8 and B at 4, total 12 is accepted; with B at 12, total 20
                // flags A.
                if (max == null || total <= max) { baseline[n.Name] = cpus; changed = true; continue; }
                raised.Add((n, cpus));
            }
            if (changed) Save();
        }

        if (raised.Count == 0) { _alerts = Array.Empty<VCpuAlert>(); _since.Clear(); return; }

        var now = DateTime.UtcNow;
        foreach (var k in _since.Keys.Where(k => raised.All(r => !r.Node.Name.Equals(k,
            StringComparison.OrdinalIgnoreCase))).ToList())
            _since.Remove(k);

        var alerts = new List<VCpuAlert>();
        foreach (var (node, cpus) in raised)
        {
            if (!_since.TryGetValue(node.Name, out var since)) _since[node.Name] = since = now;
            // Any state other than "Off", including a missing one, counts as running.
            bool running = (states.GetValueOrDefault(node.Name) ?? "")
                .Equals("Off", StringComparison.OrdinalIgnoreCase) == false;
            var stopAt = since + Grace;

            if (running && now >= stopAt)
            {
                _log.LogWarning("Node {Node} has {Cpus} virtual CPUs, raised outside JellyDock; the {Plan} plan allows {Max} in total. Shutting it down.",
                    node.Name, cpus, effective.Plan.Name, max);
                // If stopping fails, running stays true and the next check retries, since the
                // grace period has already passed.
                try { await _hyperV.StopAsync(node.Name, false); running = false; }
                catch (Exception ex) { _log.LogError(ex, "Shutting down {Node} failed", node.Name); }
            }
            alerts.Add(new VCpuAlert(node.Name, cpus, max ?? 0, total, stopAt, running));
        }
        _alerts = alerts;
    }
}
