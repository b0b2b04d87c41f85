/*
 * Builds a point-in-time stats snapshot for one node over a single Docker client that is disposed
 * when the method returns. GetAsync starts the `_hyperV` CPU read and the system-info call, then
 * lists all containers and samples each one concurrently through SampleAsync and ToDto. Containers
 * whose sample fails are dropped rather than failing the whole snapshot. Node memory used is the
 * sum of the container figures.
 */
using System.Linq;
using Docker.DotNet;
using Docker.DotNet.Models;

namespace JellyDock.Services;

public class StatsService
{
    private readonly DockerClientFactory _factory;
    private readonly HyperVService _hyperV;

    public StatsService(DockerClientFactory factory, HyperVService hyperV) { _factory = factory; _hyperV = hyperV; }

    public async Task<StatsDto> GetAsync(Node node, CancellationToken ct)
    {
        // The `using` disposes the client at method exit, so every task that uses it is awaited
        // before the return.
        using var client = _factory.Create(node, DockerClientFactory.QuickTimeout);
        // These two tasks start before the container list is awaited, so they overlap with it and
        // with the sampling.
        var cpuTask = _hyperV.GetCpuPercentAsync(node.Name);
        var infoTask = DockerRetry.RunAsync(() => client.System.GetSystemInfoAsync(ct), ct);
        var containers = await DockerRetry.RunAsync(
            () => client.Containers.ListContainersAsync(
                new ContainersListParameters(), ct),
            ct);
        var samples = await Task.WhenAll(containers.Select(c => SampleAsync(client, c.ID, ct)));

        // SampleAsync returns null on failure or timeout, so `list` can be shorter than
        // `containers`.
        var list = samples.Where(s => s != null).Select(s => s!).ToList();
        var info = await infoTask;
        double? cpu = null;
        // A failing CPU read leaves `cpu` null, but a failing `infoTask` still throws out of
        // GetAsync.
        try { cpu = await cpuTask; } catch { }
        return new StatsDto(
            DateTime.UtcNow,
            new NodeStatsDto(cpu,
                (int)info.NCPU,
                Math.Round(info.MemTotal / 1048576d, 0),
                Math.Round(list.Sum(c => c.MemUsageMb), 1)),
            list);
    }

    /// <summary>
    /// An IProgress that keeps only the latest reported value, boxed so that an unset `Value` stays
    /// null. `volatile` is there because Report may run on another thread.
    /// </summary>
    private sealed class Capture<T> : IProgress<T>
    {
        public volatile object? Value;
        public void Report(T value) => Value = value;
    }

    // One-shot only (stream=false).
    private static async Task<ContainerStatsDto?> SampleAsync(DockerClient client, string id, CancellationToken ct)
    {
        // Every failure returns null, including the 8-second timeout. A cancellation is rethrown
        // only when the caller's `ct` itself was cancelled.
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            var capture = new Capture<ContainerStatsResponse>();
            await client.Containers.GetContainerStatsAsync(
                id, new ContainerStatsParameters { Stream = false }, capture, timeout.Token);
            // If the stats call reported nothing, `Value` is still null and the pattern fails.
            if (capture.Value is not ContainerStatsResponse s) return null;
            return ToDto(id, s);
        }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested) { return null; }
    }

    private static ContainerStatsDto ToDto(string id, ContainerStatsResponse s)
    {
        // Worked example: a cpuDelta of 2e8 over a sysDelta of 4e9 with 4 cores gives 0.05 × 4 ×
        // 100 = 20.0%.
        double cpuDelta = (double)s.CPUStats.CPUUsage.TotalUsage - s.PreCPUStats.CPUUsage.TotalUsage;
        double sysDelta = (double)s.CPUStats.SystemUsage - s.PreCPUStats.SystemUsage;
        // When OnlineCPUs is 0, the per-CPU array length is used instead, or 1 if that array is
        // null.
        double cores = s.CPUStats.OnlineCPUs > 0
            ? s.CPUStats.OnlineCPUs
            : (double)(s.CPUStats.CPUUsage.PercpuUsage?.Count ?? 1);
        // A zero system delta or a negative CPU delta yields 0 instead of a division by zero or a
        // negative percentage.
        double cpu = sysDelta > 0 && cpuDelta >= 0 ? (cpuDelta / sysDelta) * cores * 100.0 : 0.0;

        // Subtract page cache so the number matches what users expect.
        double used = s.MemoryStats.Usage;
        // `inactive_file` is tried first, then `total_inactive_file`; if neither is present, the
        // raw usage stands.
        if (s.MemoryStats.Stats != null &&
            (s.MemoryStats.Stats.TryGetValue("inactive_file", out var inactiveFile)
             || s.MemoryStats.Stats.TryGetValue("total_inactive_file", out inactiveFile)))
            used -= inactiveFile;
        // Clamped so that a cache figure larger than usage cannot give negative memory.
        used = Math.Max(used, 0);

        double limit = s.MemoryStats.Limit;
        long rx = 0, tx = 0;
        // Byte counts are summed over every network interface of the container.
        if (s.Networks != null)
            foreach (var net in s.Networks.Values) { rx += (long)net.RxBytes; tx += (long)net.TxBytes; }

        return new ContainerStatsDto(
            id,
            Math.Round(cpu, 1),
            Math.Round(used / 1048576d, 1),
            Math.Round(limit / 1048576d, 0),
            limit > 0 ? Math.Round(used / limit * 100.0, 1) : 0.0,
            rx, tx,
            (long)(s.PidsStats?.Current ?? 0));
    }
}
