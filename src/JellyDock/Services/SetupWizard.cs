/*
 * Data shapes for a setup run: a request, settings, checks, a job made of immutable step records,
 * and a mutable step.
 */
using System.Collections.Generic;

namespace JellyDock.Services;

/// <summary>
/// Omitted values default to 2048 MB memory, 2 CPUs, a 20 GB disk and null addresses and name.
/// </summary>
public record SetupRequest(
    int MemoryMb = 2048,
    int CpuCount = 2,
    int DiskGb = 20,
    string? GuestIp = null,
    string? NodeName = null,
    string? HostIp = null);

public record SetupSettings(string GuestIp, string HostIp, string VmName, bool CanChangeNetwork);

public record SetupChecks(bool HyperV, bool VSwitch, bool Vm, string VmState);

public record SetupStepDto(string Title, string State, string? Log);

public record SetupJob(
    bool Running,
    bool Finished,
    string? Error,
    string? Node,
    IReadOnlyList<SetupStepDto> Steps);

public class SetupStep(string title)
{
    public string Title { get; } = title;
    /// <summary>
    /// New steps start as "pending"; unlike SetupStepDto, State and Log stay settable.
    /// </summary>
    public string State { get; set; } = "pending";
    public string? Log { get; set; }
}
