/*
 * Tests the Free plan's license handling: the license view with its limits and usage, the errors
 * from activation, refresh and deactivate, and the gate that answers 402 for missing features or
 * exceeded limits. Last comes the vCPU watch, which flags a node given more processors than
 * allowed and stops it once the grace time runs out. That test drives VCpuEnforcer by reflection:
 * with the enforcer's background loop stopped, it calls the private CheckAsync and backdates the
 * private _since map. At the end it restores the VM and starts the loop again.
 */
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using JellyDock.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

[Collection("service")]
public class LicenseTests(ServiceFixture service)
{
    [Fact]
    public async Task FreePlanViewActivateRefreshDeactivate()
    {
        var view = await service.Admin.GetFromJsonAsync<JsonElement>("/api/license");
        // Free allows 1 node and 2 vCPUs; the fixture's single node uses both, with one user.
        Assert.Equal(("Free", "free", 1, 2), (view.GetProperty("plan").GetString(), view.GetProperty("state").GetString(),
            view.GetProperty("maxNodes").GetInt32(), view.GetProperty("maxVCpus").GetInt32()));
        var usage = view.GetProperty("usage");
        Assert.Equal((1, 1, 2), (usage.GetProperty("nodes").GetInt32(), usage.GetProperty("users").GetInt32(), usage.GetProperty("vCpus").GetInt32()));
        Assert.True(usage.GetProperty("containers").GetInt32() >= 0);

        // A string without the key shape is refused before any server is asked.
        var res = await service.Admin.PostAsJsonAsync("/api/license/activate", new { key = "abc" });
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.Contains("does not look like a license key", await res.Content.ReadAsStringAsync());
        // A key of the right shape gets as far as the license server, which cannot be reached
        // here, so the answer is still 400.
        res = await service.Admin.PostAsJsonAsync("/api/license/activate", new { key = "4F2A9C1E-77B0-4D3A-9E51-0C6B2D8A1F39" });
        Assert.Equal(HttpStatusCode.BadRequest, res.StatusCode);
        Assert.StartsWith("The license server could not be reached",
            (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // Refresh and deactivate both succeed on Free and leave the plan Free; deactivate reports
        // a null error.
        res = await service.Admin.PostAsync("/api/license/refresh", null);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        Assert.Equal("Free", (await res.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("plan").GetString());
        res = await service.Admin.PostAsync("/api/license/deactivate", null);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(JsonValueKind.Null, body.GetProperty("error").ValueKind);
        Assert.Equal("Free", body.GetProperty("license").GetProperty("plan").GetString());
    }

    // Features are refused whatever the method (webhooks: writes only); the node and user limits only on POST.
    [Theory]
    [InlineData("POST", "/api/setup/create", "allows 1 node")]
    [InlineData("POST", "/api/users", "allows 1 user")]
    [InlineData("GET", "/api/users", null)]
    [InlineData("GET", "/api/nodes/DockerHost/containers/x/terminal", "container terminal is not part of the Free plan")]
    [InlineData("PUT", "/api/nodes/DockerHost/containers/x/files/content", "file browser is not")]
    [InlineData("GET", "/api/nodes/DockerHost/snapshots", "Snapshots are not")]
    [InlineData("DELETE", "/api/webhooks/x", "Webhooks are not")]
    [InlineData("GET", "/api/webhooks", null)]
    public async Task GateRefusesWhatTheFreePlanLacks(string method, string path, string? reason)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path);
        // Requests other than GET carry an empty JSON object as their body.
        if (method != "GET") request.Content = JsonContent.Create(new { });
        var res = await service.Admin.SendAsync(request);
        // A null reason means the gate lets the request through and it gets 200.
        if (reason is null) { Assert.Equal(HttpStatusCode.OK, res.StatusCode); return; }
        Assert.Equal(HttpStatusCode.PaymentRequired, res.StatusCode);
        var body = await res.Content.ReadFromJsonAsync<JsonElement>();
        // The "license" reason tells a plan refusal apart from other 402 answers.
        Assert.Equal("license", body.GetProperty("reason").GetString());
        Assert.Contains(reason, body.GetProperty("error").GetString());
    }

    [Fact]
    public async Task RaisedVCpusAreReportedBlockedAndStoppedAfterGrace()
    {
        var vcpus = service.Services.GetRequiredService<VCpuEnforcer>();
        var name = service.Node.Name;
        var vm = PowerShellRunner.Q(name);
        vcpus.Record(name, 2); // the count JellyDock gave it
        await vcpus.StopAsync(default); // the program's own watch sleeps meanwhile, so no pass of it lands in between
        try
        {
            await PowerShellRunner.RunAsync($"Set-VMProcessor -VMName {vm} -Count 4");
            // One pass records an alert: 4 CPUs against a maximum of 2, with the VM still running.
            await Check(vcpus);
            var alert = Assert.Single((await service.Admin.GetFromJsonAsync<JsonElement>("/api/license")).GetProperty("vCpuAlerts").EnumerateArray());
            Assert.Equal((name, 4, 2, true), (alert.GetProperty("node").GetString(), alert.GetProperty("cpus").GetInt32(),
                alert.GetProperty("max").GetInt32(), alert.GetProperty("running").GetBoolean()));
            // Starting a node that is over the limit is refused with 402.
            Assert.Equal(HttpStatusCode.PaymentRequired, (await service.Admin.PostAsync($"/api/nodes/{name}/start", null)).StatusCode);

            // The grace time has passed: the watch shuts the VM down.
            var since = (Dictionary<string, DateTime>)typeof(VCpuEnforcer).GetField("_since", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(vcpus)!;
            // Backdating the first-seen time by Grace makes the next pass treat the grace time as
            // over.
            since[name] = DateTime.UtcNow - VCpuEnforcer.Grace;
            await Check(vcpus);
            Assert.False(Assert.Single(vcpus.Alerts).Running); // only set once Stop-VM went through
        }
        finally
        {
            // Restores 2 vCPUs and starts the VM again, so later tests find the node as before.
            await PowerShellRunner.RunAsync($"Set-VMProcessor -VMName {vm} -Count 2; Start-VM -Name {vm}");
            await Check(vcpus);
            // Refreshes the license service's vCPU count with fresh: true.
            await service.Services.GetRequiredService<LicenseService>().VCpusAsync(default, fresh: true);
            await vcpus.StartAsync(default);
        }
        // After the pass over the restored VM, no alert remains.
        Assert.Empty(vcpus.Alerts);
    }

    /// <summary>
    /// Invokes the private CheckAsync with no cancellation and returns its Task, so callers await
    /// one full pass.
    /// </summary>
    private static Task Check(VCpuEnforcer vcpus) => (Task)typeof(VCpuEnforcer)
        .GetMethod("CheckAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(vcpus, [CancellationToken.None])!;
}
