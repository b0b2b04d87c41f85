namespace JellyDock.Services;

public record ContainerStatsDto(string Id, double CpuPercent, double MemUsageMb, double MemLimitMb,
    double MemPercent, long NetRxBytes, long NetTxBytes, long Pids);

/// <summary>
/// CpuPercent is nullable, so a reading without a CPU figure stays null instead of 0.
/// </summary>
public record NodeStatsDto(double? CpuPercent, int Cpus, double MemTotalMb, double ContainersMemMb);

public record StatsDto(DateTime Time, NodeStatsDto Node, IReadOnlyList<ContainerStatsDto> Containers);

/// <summary>One reading of the history: T in Unix milliseconds, Cpu null when not measured.</summary>
public record ResourcePoint(long T, double? Cpu, double MemMb);

public record ResourceHistoryDto(int IntervalSeconds, double MemTotalMb, int Cpus, IReadOnlyList<ResourcePoint> Points);
