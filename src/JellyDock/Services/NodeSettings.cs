/*
 * Node VM settings as GetSettingsAsync reads them from Hyper-V.
 */
namespace JellyDock.Services
{
    public record NodeSettings(int CpuCount, int MemoryMb, int DiskGb, double DiskUsedGb, string State, bool AutoStart);
}
