using System.Security.Claims;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Services;

namespace JellyDock.Services;

/// <summary>Checks a user's container access on one node (see <see cref="NodeGrant"/>).</summary>
public class ContainerAccess(
    AuthStore users,
    NodeStore nodes,
    DockerClientFactory factory,
    ILogger<ContainerAccess> log)
{
    /// <summary>Compose label with the project name.</summary>
    public const string ProjectLabel = "com.docker.compose.project";

    /// <summary>The user's grant on a node (<c>null</c> if none contains the node).</summary>
    private NodeGrant? GrantFor(ClaimsPrincipal who, string node)
    {
        var user = users.FindById(who.FindFirstValue(ClaimTypes.NameIdentifier) ?? "");
        return user?.Grants?.FirstOrDefault(g => g.Node.Equals(node, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsRole(ClaimsPrincipal who, string role) => who.FindFirstValue(ClaimTypes.Role) == role;

    /// <summary>The container access applies: the <c>operator</c> role.</summary>
    public bool IsOperator(ClaimsPrincipal who) => IsRole(who, "operator");

    /// <summary>The user has grant on the node (all or a list) - the node is visible to them.</summary>
    public bool HasNode(ClaimsPrincipal who, string node) => GrantFor(who, node) is not null;

    /// <summary>Compose project from the container labels (<c>null</c> for a standalone container).</summary>
    private static string? ProjectOf(IDictionary<string, string>? labels)
        => labels is not null && labels.TryGetValue(ProjectLabel, out var p) && p.Length > 0 ? p : null;

    /// <summary>
    /// The container IDs a user may see on the node. <c>null</c> = grant "all"
    /// (no filtering), an empty set = no container grant (nothing to show).
    /// The match is by container name, which <see cref="NodeGrant.Covers"/> checks.
    /// </summary>
    public async Task<HashSet<string>?> GrantedIdsAsync(ClaimsPrincipal who, string nodeName, CancellationToken ct)
    {
        if (!IsOperator(who)) return null; // no container restriction
        var grant = GrantFor(who, nodeName);
        if (grant is null) return [];
        if (grant.All) return null;
        var node = nodes.Find(nodeName);
        if (node is null) return [];
        using var client = factory.Create(node, DockerClientFactory.QuickTimeout);
        var containers = await DockerRetry.RunAsync(() => client.Containers.ListContainersAsync(
            new ContainersListParameters { All = true }, ct), ct, log);
        return containers
            .Where(c => grant.Covers(c.Names?.FirstOrDefault()?.TrimStart('/') ?? "", ProjectOf(c.Labels)))
            .Select(c => c.ID).ToHashSet();
    }

    /// <summary>Names of the containers of a compose project, optionally only of one service.</summary>
    private async Task<List<string>> StackContainersAsync(Node node, string project, string? service,
        CancellationToken ct)
    {
        var labels = new Dictionary<string, bool> { ["com.docker.compose.project=" + project] = true };
        if (!string.IsNullOrEmpty(service)) labels["com.docker.compose.service=" + service] = true;
        using var client = factory.Create(node, DockerClientFactory.QuickTimeout);
        var containers = await DockerRetry.RunAsync(() => client.Containers.ListContainersAsync(
            new ContainersListParameters
            {
                All = true,
                Filters = new Dictionary<string, IDictionary<string, bool>> { ["label"] = labels }
            }, ct), ct, log);
        return [.. containers.Select(c => c.Names?.FirstOrDefault()?.TrimStart('/') ?? c.ID)];
    }

    /// <summary>
    /// Whether the user may update the stack: admin, a wildcard grant, or a
    /// project grant. Otherwise every container of the project (or of the
    /// service) must be granted by name.
    /// </summary>
    public async Task<bool> CanUpdateStackAsync(ClaimsPrincipal who, string nodeName, string project,
        string? service, CancellationToken ct)
    {
        if (IsRole(who, "admin")) return true;
        if (!IsOperator(who)) return false;
        var grant = GrantFor(who, nodeName);
        if (grant is null) return false;
        var node = nodes.Find(nodeName);
        if (node is null) return false;
        if (grant.All || grant.HasProject(project)) return true;
        try
        {
            var names = await StackContainersAsync(node, project, service, ct);
            return names.Count > 0 && names.All(grant.HasContainer);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            log.LogWarning("Could not check the stack access on node {Node}: {Message}", nodeName, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Whether the user may see the stack built from the compose project: at
    /// least one container on the node is covered by the grant. Admins,
    /// wildcard grants and grants with a listed project see everything.
    /// </summary>
    public async Task<bool> CanSeeStackAsync(ClaimsPrincipal who, string nodeName, string project,
        CancellationToken ct)
    {
        if (!IsOperator(who)) return true;
        var grant = GrantFor(who, nodeName);
        var node = grant is not null ? nodes.Find(nodeName) : null;
        if (grant is null || node is null) return false;
        if (grant.All || grant.HasProject(project)) return true;
        try
        {
            var names = await StackContainersAsync(node, project, null, ct);
            return names.Exists(grant.HasContainer);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// Whether the container with the given NAME may be started/stopped/
    /// restarted: admin always; otherwise <see cref="NodeGrant.Covers"/> (the
    /// container name plus, where available, the project of a granted project).
    /// For the Nodes/Containers pages that already have the list with the names
    /// and projects.
    /// </summary>
    public bool CanControlName(ClaimsPrincipal who, string node, string containerName, string? project = null)
        => IsRole(who, "admin")
        || (IsRole(who, "operator") && GrantFor(who, node) is { } g && g.Covers(containerName, project));

    /// <summary>Same check, by a container ID/name (for the Docker API calls).</summary>
    public async Task<bool> CanControlAsync(ClaimsPrincipal who, string nodeName, string containerRef,
        CancellationToken ct)
    {
        if (IsRole(who, "admin")) return true;
        if (!IsRole(who, "operator")) return false;
        var grant = GrantFor(who, nodeName);
        if (grant is null) return false;
        if (grant.All) return true;
        // A project grant also needs the container labels - inspect the container.
        if (grant.Containers.Count == 0 && (grant.Projects?.Count ?? 0) == 0) return false;
        var node = nodes.Find(nodeName);
        if (node is null) return false;
        try
        {
            using var client = factory.Create(node, DockerClientFactory.QuickTimeout);
            var container = await DockerRetry.RunAsync(
                () => client.Containers.InspectContainerAsync(containerRef, ct), ct, log);
            return grant.Covers(container.Name.TrimStart('/'), ProjectOf(container.Config?.Labels));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            log.LogWarning("Could not check the container access on node {Node}: {Message}", nodeName, ex.Message);
            return false;
        }
    }
}
