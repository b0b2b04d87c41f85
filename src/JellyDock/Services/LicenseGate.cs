/*
 * Decides for one HTTP request whether the current plan permits it, returning null to allow or a
 * message to refuse. Gated features are checked first for any method, with webhooks gated only on
 * writes; then POSTs that create nodes, create users or deploy or start containers are checked
 * against the plan's count limits. A null limit on the plan means no limit, since the pattern `is
 * { }` skips the check.
 */
using System.Text.RegularExpressions;
using JellyDock.Models;

namespace JellyDock.Services;

/// <summary>
/// Which API calls need a paid plan, and the limits. Matching is on the request path only, so one filter covers calls
/// from the app, the TUI and scripts alike.
/// </summary>
public static partial class LicenseGate
{
    [GeneratedRegex(@"^/api/setup/create/?$", RegexOptions.IgnoreCase)] private static partial Regex NewNode();
    [GeneratedRegex(@"^/api/users/?$", RegexOptions.IgnoreCase)] private static partial Regex NewUser();
    [GeneratedRegex(@"^/api/nodes/[^/]+/(deploy|containers/[^/]+/start)/?$", RegexOptions.IgnoreCase)] private static partial Regex AddsContainers();
    [GeneratedRegex(@"^/api/nodes/[^/]+/containers/[^/]+/terminal/?$", RegexOptions.IgnoreCase)] private static partial Regex Terminal();
    [GeneratedRegex(@"^/api/nodes/[^/]+/containers/[^/]+/files(/|$)", RegexOptions.IgnoreCase)] private static partial Regex Files();
    [GeneratedRegex(@"^/api/webhooks(/|$)", RegexOptions.IgnoreCase)] private static partial Regex Webhooks();
    [GeneratedRegex(@"^/api/nodes/[^/]+/snapshots(/|$)", RegexOptions.IgnoreCase)] private static partial Regex Snapshots();

    /// <summary>null when allowed; otherwise the reason, which is shown to the person.</summary>
    public static async Task<string?> CheckAsync(HttpRequest request, LicenseService license, CancellationToken ct)
    {
        var path = request.Path.Value ?? "";
        var isPost = HttpMethods.IsPost(request.Method);
        // Every method other than GET and HEAD counts as a write; only the webhooks check uses
        // this, so reading webhooks stays open on any plan.
        var isWrite = !HttpMethods.IsGet(request.Method) && !HttpMethods.IsHead(request.Method);

        // Features first: this is the clearer message when someone tries what is not included at all.
        string? feature = null, featureNoun = null;
        if (Terminal().IsMatch(path)) { feature = "terminal"; featureNoun = "The container terminal is"; }
        else if (Files().IsMatch(path)) { feature = "files"; featureNoun = "The file browser is"; }
        else if (isWrite && Webhooks().IsMatch(path)) { feature = "webhooks"; featureNoun = "Webhooks are"; }
        else if (Snapshots().IsMatch(path)) { feature = "snapshots"; featureNoun = "Snapshots are"; }

        var plan = license.Current().Plan;
        if (feature != null && !plan.Features.Contains(feature))
            return $"{featureNoun} not part of the {plan.Name} plan. See License.";

        // Count limits apply only to POST, so PUT or DELETE on the same paths pass here.
        if (!isPost) return null;

        // The check is `>=`, so the create is refused once the count has reached the limit: with
        // MaxNodes 3, two nodes allow a third, and three nodes block a fourth.
        if (NewNode().IsMatch(path) && plan.MaxNodes is { } maxNodes && license.NodeCount() >= maxNodes)
            return $"The {plan.Name} plan allows {maxNodes} node{(maxNodes == 1 ? "" : "s")}; you have {license.NodeCount()}. A plan with more nodes is needed (see License).";

        if (NewUser().IsMatch(path) && plan.MaxUsers is { } maxUsers && license.Users() >= maxUsers)
            return $"The {plan.Name} plan allows {maxUsers} user{(maxUsers == 1 ? "" : "s")}; there {(license.Users() == 1 ? "is" : "are")} {license.Users()}. A plan with more users is needed (see License).";

        // Deploy and container start share one limit on running containers; with MaxContainers 10
        // and 10 running, the next start is refused.
        if (AddsContainers().IsMatch(path) && plan.MaxContainers is { } maxC)
        {
            var running = await license.RunningContainersAsync(ct, true);
            if (running >= maxC)
                return $"The {plan.Name} plan allows {maxC} running containers; {running} are running. Stop one, or use a plan with more containers (see License). Containers that are already running are not affected.";
        }
        return null;
    }
}
