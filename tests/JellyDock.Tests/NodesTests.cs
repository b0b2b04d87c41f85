/*
 * Drives the node endpoints of the running program over HTTP as the administrator, against the
 * node that NodeStore lists first, and checks status codes and JSON bodies. The helpers build on
 * one another: Url names the fixture's node, ListedAsync picks one entry from the node list by
 * name, PutSettingsAsync sends a settings change, and AppliedAsync insists on 200 and decodes the
 * settings echoed in the answer. The tests that change the VM or the node store put them back in
 * finally blocks through PowerShellRunner and NodeStore, because every test of the collection
 * shares one program and one VM.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using JellyDock.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

/// <summary>
/// Joins the "service" collection, so the class receives the single shared ServiceFixture and its
/// tests run one after another with the other classes of that collection.
/// </summary>
[Collection("service")]
public class NodesTests(ServiceFixture service)
{
    /// <summary>
    /// ServiceFixture.Node reads NodeStore afresh on each use, so this path follows whatever node
    /// is stored first.
    /// </summary>
    private string Url => "/api/nodes/" + service.Node.Name;

    /// <summary>
    /// Single throws when the name is absent or listed twice, so a failed delete or a duplicate
    /// upsert shows up here rather than later.
    /// </summary>
    private async Task<JsonElement> ListedAsync(string name) =>
        (await service.Admin.GetFromJsonAsync<JsonElement[]>("/api/nodes"))!.Single(n => n.GetProperty("name").GetString() == name);

    private Task<HttpResponseMessage> PutSettingsAsync(object body) => service.Admin.PutAsJsonAsync(Url + "/settings", body);

    private async Task<NodeSettings> AppliedAsync(object body)
    {
        var r = await PutSettingsAsync(body);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        // JsonSerializerOptions.Web maps the camelCase "settings" property onto NodeSettings'
        // members.
        return (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("settings").Deserialize<NodeSettings>(JsonSerializerOptions.Web)!;
    }

    // The seeded stand-in VM: 2 CPUs, 2048 MB, a 20 GB disk, starts with the host (the disk use is the node's own, not compared).
    [Fact]
    public async Task ListStopStartAndSettings()
    {
        var node = await ListedAsync(service.Node.Name);
        Assert.Equal("Running", node.GetProperty("state").GetString());
        Assert.True(node.GetProperty("isRunning").GetBoolean());
        Assert.Equal(service.Node.Ip, node.GetProperty("ipAddress").GetString());
        // Everything from here on changes the shared VM, so the finally block restores its memory,
        // autostart and power even when an assertion fails.
        try
        {
            var s = await service.Admin.GetFromJsonAsync<NodeSettings>(Url + "/settings");
            Assert.Equal(new NodeSettings(2, 2048, 20, 0, "Running", true), s! with { DiskUsedGb = 0 });

            // A CPU change while running gives 402 rather than 409, so the plan limit is checked
            // before the power state; a RAM change while running gives 409.
            Assert.Equal(HttpStatusCode.Conflict, (await PutSettingsAsync(new { memoryMb = 4096 })).StatusCode);
            Assert.Equal(HttpStatusCode.PaymentRequired, (await PutSettingsAsync(new { cpuCount = 3 })).StatusCode);
            // autoStart alone is accepted while the VM runs, which is why the finally block sets
            // the automatic start action back.
            Assert.False((await AppliedAsync(new { autoStart = false })).AutoStart);

            // Stop answers 200 and the very next listing must already read Off, with no polling in
            // between.
            Assert.Equal(HttpStatusCode.OK, (await service.Admin.PostAsync(Url + "/stop", null)).StatusCode);
            node = await ListedAsync(service.Node.Name);
            Assert.Equal("Off", node.GetProperty("state").GetString());
            Assert.False(node.GetProperty("isRunning").GetBoolean());
            // The disk is grown only while the VM runs; CPU and RAM only while it is off.
            Assert.Equal(HttpStatusCode.Conflict, (await PutSettingsAsync(new { diskGb = 30 })).StatusCode);
            // With the VM off, RAM and autostart change together in one request, and the echoed
            // settings show 4096 MB, state Off and autostart back on.
            Assert.Equal(new NodeSettings(2, 4096, 20, 0, "Off", true), await AppliedAsync(new { memoryMb = 4096, autoStart = true }) with { DiskUsedGb = 0 });

            // Start answers 202, yet the listing is read at once without waiting, so Running is
            // expected immediately.
            Assert.Equal(HttpStatusCode.Accepted, (await service.Admin.PostAsync(Url + "/start", null)).StatusCode);
            Assert.Equal("Running", (await ListedAsync(service.Node.Name)).GetProperty("state").GetString());
        }
        finally
        {
            // Restores 2048 MB startup memory, start with the host after a 20 s delay, and a
            // running VM, quoting the name with PowerShellRunner.Q.
            await PowerShellRunner.RunAsync($"Set-VMMemory -VMName {PowerShellRunner.Q(service.Node.Name)} -StartupBytes 2048MB\n" +
                $"Set-VM -Name {PowerShellRunner.Q(service.Node.Name)} -AutomaticStartAction Start -AutomaticStartDelay 20\n" +
                $"Start-VM -Name {PowerShellRunner.Q(service.Node.Name)}");
        }
    }

    [Fact]
    public async Task DeleteRemovesTheVmAndTheNode()
    {
        const string name = "tnodes-vm";
        var q = PowerShellRunner.Q(name);
        var nodes = service.Services.GetRequiredService<NodeStore>();
        // Makes a second VM with a 10 GB disk in the data folder and stores it under the fixture
        // node's IP, so NodeStore holds two nodes while only one is deleted.
        await PowerShellRunner.RunAsync($"New-VM -Name {q} -NewVHDPath {PowerShellRunner.Q(Path.Combine(service.DataDir, name + ".vhdx"))} -NewVHDSizeBytes 10GB");
        nodes.Upsert(new Node(name, service.Node.Ip));
        try
        {
            // A VM fresh from New-VM is off, and it is listed even though the program did not
            // create it.
            Assert.Equal("Off", (await ListedAsync(name)).GetProperty("state").GetString());
            Assert.Equal(HttpStatusCode.OK, (await service.Admin.DeleteAsync("/api/nodes/" + name)).StatusCode);

            // The Hyper-V state file named by JELLYDOCK_HYPERV_STATE shows that the VM itself is
            // gone, not just the node record.
            var state = JsonDocument.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("JELLYDOCK_HYPERV_STATE")!)).RootElement;
            Assert.DoesNotContain(state.GetProperty("vms").EnumerateArray(), v => v.GetProperty("Name").GetString() == name);
            // Substring checks on nodes.json: the deleted name is gone while the fixture node's
            // name stays, so the delete removed one entry only.
            Assert.DoesNotContain(name, File.ReadAllText(Path.Combine(service.DataDir, "nodes.json")));
            Assert.Contains(service.Node.Name, File.ReadAllText(Path.Combine(service.DataDir, "nodes.json")));
        }
        finally
        {
            // The Get-VM guard removes the VM only if the delete left it behind; the doubled
            // braces are the interpolated-string escape for PowerShell's literal braces.
            nodes.Remove(name);
            await PowerShellRunner.RunAsync($"if (Get-VM | Where-Object Name -eq {q}) {{ Remove-VM -Name {q} -Force }}");
        }
    }

    // Readings now, and the history the service records every 10 s on its own (first ~8 s after start).
    [Fact]
    public async Task StatsAndHistory()
    {
        var stats = await service.Admin.GetFromJsonAsync<StatsDto>(Url + "/stats");
        // The live readings must give a positive CPU count and memory total, a CPU percentage and
        // a container list.
        Assert.True(stats!.Node.Cpus > 0 && stats.Node.MemTotalMb > 0);
        Assert.NotNull(stats.Node.CpuPercent);
        Assert.NotNull(stats.Containers);

        ResourceHistoryDto? history = null;
        // "is not > 0" also holds while history is null, so the first request always goes out; up
        // to 32 tries, a second apart after the first, give about 31 s for a point to appear.
        for (var i = 0; i < 32 && history?.Points.Count is not > 0; i++)
        {
            if (i > 0) await Task.Delay(1000);
            history = await service.Admin.GetFromJsonAsync<ResourceHistoryDto>(Url + "/stats/history?minutes=60");
        }
        Assert.NotEmpty(history!.Points);
        // The reported sampling interval must be 10 s and the CPU count must match the live
        // reading.
        Assert.Equal(10, history.IntervalSeconds);
        Assert.Equal(stats.Node.Cpus, history.Cpus);
        Assert.True(history.MemTotalMb > 0);
    }

    [Theory]
    [InlineData("GET", "/api/nodes/nope/settings")]
    [InlineData("PUT", "/api/nodes/nope/settings")]
    [InlineData("POST", "/api/nodes/nope/stop")]
    [InlineData("POST", "/api/nodes/nope/start")]
    [InlineData("DELETE", "/api/nodes/nope")]
    [InlineData("GET", "/api/nodes/nope/stats")]
    [InlineData("GET", "/api/nodes/nope/stats/history")]
    [InlineData("GET", "/api/nodes/nope/containers")]
    public async Task UnknownNodeIs404(string method, string url)
    {
        // Every verb carries the same empty JSON object, so one request shape serves all eight
        // routes and only the unknown name differs.
        var request = new HttpRequestMessage(new HttpMethod(method), url) { Content = JsonContent.Create(new { }) };
        Assert.Equal(HttpStatusCode.NotFound, (await service.Admin.SendAsync(request)).StatusCode);
    }

    // Out-of-range values are refused before Hyper-V is touched; the disk never shrinks; an unchanged CPU count
    // is not a change (no plan check, no need to stop the VM).
    [Theory]
    [InlineData(0, null, null, HttpStatusCode.BadRequest)]
    [InlineData(65, null, null, HttpStatusCode.BadRequest)]
    [InlineData(null, 511, null, HttpStatusCode.BadRequest)]
    [InlineData(null, 1048577, null, HttpStatusCode.BadRequest)]
    [InlineData(null, null, 4, HttpStatusCode.BadRequest)]
    [InlineData(null, null, 10, HttpStatusCode.BadRequest)]
    [InlineData(2, 2048, null, HttpStatusCode.OK)]
    public async Task SettingsRules(int? cpuCount, int? memoryMb, int? diskGb, HttpStatusCode expected)
    {
        // Omitted fields go out as explicit JSON nulls, which the last case shows count as
        // unchanged: CPU 0 and 65, RAM 511 and 1048577 MB, and disks of 4 and 10 GB (both below
        // the 20 GB disk) are 400, while the VM's own 2 CPUs and 2048 MB pass with 200 even though
        // it runs.
        Assert.Equal(expected, (await PutSettingsAsync(new { cpuCount, memoryMb, diskGb })).StatusCode);
    }
}
