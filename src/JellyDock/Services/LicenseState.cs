namespace JellyDock.Services;

public record LicenseState(
    string? Key,
    string? InstanceId,
    string Plan,
    string Status,
    DateTime? ExpiresAt,
    DateTime LastChecked,
    string? Email,
    string? Variant);

public record LicenseView(
    string Plan,
    string State,
    string? Message,
    DateTime? ExpiresAt,
    DateTime? GraceUntil,
    DateTime? LastChecked,
    string? Email,
    string? KeyHint,
    string? MachineId,
    int? MaxNodes,
    int? MaxContainers,
    int? MaxUsers,
    int? MaxVCpus,
    List<string> Features,
    Usage Usage,
    IReadOnlyList<VCpuAlert>? VCpuAlerts = null);

public record Usage(int Nodes, int Containers, int Users, int VCpus);

/// <summary>A node whose virtual CPUs were raised past the plan outside JellyDock; it is stopped at StopAt.</summary>
public record VCpuAlert(string Node, int Cpus, int Max, int Total, DateTime StopAt, bool Running);
