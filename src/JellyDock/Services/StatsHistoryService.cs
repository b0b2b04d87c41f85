/*
 * Samples node CPU and container memory about every ten seconds in the background and answers
 * history queries over a time window. Each reading goes into a per-node Series that holds at most
 * Keep points. The sampler writes to a series and Get reads from it, and both take that series'
 * own lock. The series map is keyed by node name without regard to case. Series for nodes that
 * NodeStore no longer finds are dropped at the start of each round.
 */
using System.Collections.Concurrent;

namespace JellyDock.Services;

/// <summary>
/// Stores resource readings of running nodes regularly so that short spikes are not lost.
/// The readings are captured on the service side, also when nobody is looking at the dashboard.
/// </summary>
public class StatsHistoryService : BackgroundService
{
    public const int IntervalSeconds = 10;
    /// <summary>
    /// 8640 readings times IntervalSeconds of 10 gives 86,400 seconds.
    /// </summary>
    private const int Keep = 8640; // 24 hours

    private NodeStore _nodes;
    private HyperVService _hyperV;
    private StatsService _stats;
    private Microsoft.Extensions.Logging.ILogger<StatsHistoryService> _log;

    private readonly ConcurrentDictionary<string, Series> _series = new(StringComparer.OrdinalIgnoreCase);

    public StatsHistoryService(NodeStore nodes, HyperVService hyperV, StatsService stats,
        Microsoft.Extensions.Logging.ILogger<StatsHistoryService> log)
    {
        _nodes = nodes; _hyperV = hyperV; _stats = stats; _log = log;
    }

    /// <summary>Returns the history of the requested time window, thinned to at most
    /// maxPoints points (but never fewer than two).</summary>
    public ResourceHistoryDto Get(string node, int minutes, int maxPoints)
    {
        // An unknown node gets an empty history with zero memory and CPUs rather than an error.
        if (!_series.TryGetValue(node, out var s))
            return new ResourceHistoryDto(IntervalSeconds, 0, 0, Array.Empty<ResourcePoint>());

        List<ResourcePoint> snapshot;
        double mem;
        int cpus;
        var since = DateTimeOffset.UtcNow.AddMinutes(-minutes).ToUnixTimeMilliseconds();
        lock (s.Lock)
        {
            // The window is copied under the lock, so thinning runs outside it while the sampler
            // keeps appending.
            snapshot = s.Points.Where(p => p.T >= since).ToList();
            mem = s.MemTotalMb;
            cpus = s.Cpus;
        }
        return new ResourceHistoryDto(IntervalSeconds, mem, cpus, Thin(snapshot, Math.Max(2, maxPoints)));
    }

    /// <summary>Averages the series in buckets down to at most the given number of points.
    /// Average rather than peak.</summary>
    private static List<ResourcePoint> Thin(List<ResourcePoint> points, int max)
    {
        if (points.Count <= max) return points;
        // Example: 25 points with max 10 gives a step of 2.5, so the buckets are indices 0–1, 2–4,
        // …, 22–24 and every point falls in exactly one bucket.
        double step = points.Count / (double)max;
        var result = new List<ResourcePoint>(max);
        for (int i = 0; i < max; i++)
        {
            int from = (int)Math.Floor(i * step);
            // This keeps each bucket non-empty, so bucket[^1] and Average always have a point, and
            // Min clamps the last bucket to the list end.
            int to = Math.Max((int)Math.Floor((i + 1) * step), from + 1);
            var bucket = points.GetRange(from, Math.Min(to, points.Count) - from);
            // CPU is averaged only over measured readings and stays null if none exist, and the
            // bucket's time is its last reading.
            var cpus = bucket.Where(p => p.Cpu is not null).Select(p => p.Cpu!.Value).ToList();
            result.Add(new ResourcePoint(
                bucket[^1].T,
                cpus.Count > 0 ? Math.Round(cpus.Average(), 1) : null,
                Math.Round(bucket.Average(p => p.MemMb), 1)));
        }
        return result;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // A cancellation during the startup delay ends the loop without sampling.
        try { await Task.Delay(TimeSpan.FromSeconds(8), ct); } catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            var started = DateTime.UtcNow;
            try { await SampleAllAsync(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogDebug(ex, "Could not record the resource history this round");
            }

            // The round's own duration is subtracted, so rounds start about every ten seconds, and
            // an overrunning round starts the next one at once.
            var wait = TimeSpan.FromSeconds(IntervalSeconds) - (DateTime.UtcNow - started);
            if (wait <= TimeSpan.Zero) continue;
            try { await Task.Delay(wait, ct); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task SampleAllAsync(CancellationToken ct)
    {
        var states = await _hyperV.GetStatesAsync();
        foreach (var key in _series.Keys.Where(k => _nodes.Find(k) is null).ToList()) _series.TryRemove(key, out _);

        // Nodes missing from the Hyper-V states, or in any state other than "Running", get no
        // reading this round.
        var running = _nodes.All().Where(n =>
            states.TryGetValue(n.Name, out var st) && st == "Running").ToList();

        // Per-node failures are logged inside SampleAsync, so one node cannot fail the whole
        // round.
        await Task.WhenAll(running.Select(n => SampleAsync(n, ct)));
    }

    private async Task SampleAsync(Node node, CancellationToken ct)
    {
        try
        {
            // The linked token fires on either shutdown or the 25-second limit. A timeout is
            // caught and logged below, while a shutdown cancellation passes through.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(25));
            var stats = await _stats.GetAsync(node, cts.Token);

            // A series only comes into existence on a node's first successful reading.
            var s = _series.GetOrAdd(node.Name, _ => new Series());
            lock (s.Lock)
            {
                s.MemTotalMb = stats.Node.MemTotalMb;
                s.Cpus = stats.Node.Cpus;
                s.Points.Add(new ResourcePoint(
                    new DateTimeOffset(stats.Time, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                    stats.Node.CpuPercent,
                    stats.Node.ContainersMemMb));
                // The oldest readings are discarded first.
                if (s.Points.Count > Keep) s.Points.RemoveRange(0, s.Points.Count - Keep);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogDebug(ex, "No resource reading from node {Node}", node.Name);
        }
    }

    /// <summary>
    /// These fields are mutable and are only read or written while holding Lock.
    /// </summary>
    private sealed class Series
    {
        public readonly object Lock = new();
        public readonly List<ResourcePoint> Points = new();
        public double MemTotalMb;
        public int Cpus;
    }
}
