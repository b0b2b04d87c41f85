/*
 * Records the node API returns as JSON: one for each VM with its state and address, and one for
 * each container with the caller's control and stack-access flags.
 */
namespace JellyDock.Controllers;

public record NodeDto(string Name, string State, bool IsRunning, string? IpAddress, bool Secured, bool PlainClosed);

public record ContainerDto(string Id, string Name, string Image, string State, string Status,
                           IList<string> Ports, string Project, string Service,
                           bool CanControl = false, bool StackAccess = false);
