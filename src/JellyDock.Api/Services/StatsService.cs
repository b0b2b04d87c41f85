namespace JellyDock.Services;

public record ContainerStatsDto(string Id, double CpuPercent, double MemUsageMb, double MemLimitMb,
    double MemPercent, long NetRxBytes, long NetTxBytes, long Pids);

public record NodeStatsDto(double? CpuPercent, int Cpus, double MemTotalMb, double ContainersMemMb);

public record StatsDto(DateTime Time, NodeStatsDto Node, IReadOnlyList<ContainerStatsDto> Containers);
