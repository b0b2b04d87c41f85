/*
 * Exercises the snapshot API against the fixture's node. The HTTP endpoint is checked for its 402
 * refusal, then SnapshotsController is called directly for create, list, restore, delete and
 * schedule, and its results are read in the JSON shape MVC writes. A second test builds its own
 * SnapshotService over a temporary VmPath and runs the private CheckAsync by reflection, after
 * backdating automatic snapshots in the state file named by JELLYDOCK_HYPERV_STATE. A third test
 * checks the IsDue rule on its own. The finally blocks remove tsnap-* and jellydock-auto-*
 * snapshots.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using JellyDock.Controllers;
using JellyDock.Models;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace JellyDock.Tests;

[Collection("service")]
public class SnapshotTests(ServiceFixture service)
{
    private string Node => service.Node.Name;

    // The status and body as MVC writes them.
    private static (int Status, JsonElement Body) Answer(IActionResult r) =>
        (((ObjectResult)r).StatusCode ?? 200, JsonSerializer.SerializeToElement(((ObjectResult)r).Value, JsonSerializerOptions.Web));

    /// <summary>
    /// Keeps only snapshots whose name starts with tsnap-, so others on the same node do not
    /// disturb the counts or the order asserted below.
    /// </summary>
    private static JsonElement[] Mine(IActionResult r) => Answer(r).Body.GetProperty("snapshots").EnumerateArray()
        .Where(s => s.GetProperty("name").GetString()!.StartsWith("tsnap-")).ToArray();

    /// <summary>
    /// If two snapshots are flagged current, SingleOrDefault throws. If none is, GetProperty on the
    /// default JsonElement throws rather than returning null.
    /// </summary>
    private static string? Current(IActionResult r) =>
        Mine(r).SingleOrDefault(s => s.GetProperty("isCurrent").GetBoolean()).GetProperty("name").GetString();

    // Test snapshots and automatic ones go, in one call.
    private Task RemoveMineAsync() => PowerShellRunner.RunAsync($"Get-VMSnapshot -VMName {PowerShellRunner.Q(Node)} | " +
        "Where-Object { $_.Name -like 'tsnap-*' -or $_.Name -like 'jellydock-auto-*' } | Remove-VMSnapshot -Confirm:$false");

    [Fact]
    public async Task CreateListRestoreDeleteAndSchedule()
    {
        // Through the HTTP pipeline the admin client gets 402. The actions below are called on the
        // controller directly and return their own results.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await service.Admin.GetAsync($"/api/nodes/{Node}/snapshots")).StatusCode);
        var api = service.Controller<SnapshotsController>();
        try
        {
            Assert.Equal(200, Answer(await api.Create(Node, new("tsnap-a"), default)).Status);
            var created = await api.Create(Node, new("tsnap-b"), default);
            // Create answers with the refreshed list, in which the newest snapshot, tsnap-b, is
            // current.
            Assert.Equal("tsnap-b", Current(created));
            var listed = Mine(created);
            Assert.Equal(["tsnap-a", "tsnap-b"], listed.Select(s => s.GetProperty("name").GetString()));
            // Ids by list position: ids[0] is tsnap-a and ids[1] is tsnap-b.
            var ids = listed.Select(s => s.GetProperty("id").GetString()!).ToArray();

            Assert.Equal("tsnap-a", Current(await api.Restore(Node, ids[0], default)));
            // An id that is not in the accepted form gets 400.
            Assert.Equal(400, Answer(await api.Restore(Node, "x; Remove-VM", default)).Status);
            Assert.Equal(404, Answer(await api.Create("tsnap-nonode", new("x"), default)).Status);
            Assert.Single(Mine(await api.Delete(Node, ids[0], default)));
            Assert.Empty(Mine(await api.Delete(Node, ids[1], default)));
            // Deleting tsnap-b a second time gives 500, with the message in the error field.
            var gone = Answer(await api.Delete(Node, ids[1], default));
            Assert.Equal(500, gone.Status);
            Assert.Contains("That snapshot no longer exists.", gone.Body.GetProperty("error").GetString());

            var set = Answer(api.SetSchedule(Node, new(false, "04:30", 5)));
            Assert.Equal((200, "04:30", 5), (set.Status, set.Body.GetProperty("time").GetString(), set.Body.GetProperty("keep").GetInt32()));
            // Each case is refused: an hour without its leading zero, hour 25, keep 0 and keep 31,
            // while 04:30 with keep 5 was accepted above.
            foreach (var (time, keep) in new[] { ("4:30", 5), ("25:00", 5), ("04:30", 0), ("04:30", 31) })
                Assert.Equal(400, Answer(api.SetSchedule(Node, new(true, time, keep))).Status);
            // List reports the same schedule object that SetSchedule returned.
            Assert.Equal(set.Body.ToString(), Answer(await api.List(Node)).Body.GetProperty("schedule").ToString());
        }
        finally
        {
            await RemoveMineAsync();
            service.Services.GetRequiredService<SnapshotService>().ForgetNode(Node);
        }
    }

    // One pass of the loop: two older automatic snapshots and a manual one; keep 2.
    [Fact]
    public async Task LoopTakesTheDailyOneAndKeepsTheNewest()
    {
        var hyperV = service.Services.GetRequiredService<HyperVService>();
        // Its schedules in a folder of its own, so the program's own loop does not take part.
        var dir = Directory.CreateTempSubdirectory("tsnap-").FullName;
        var loop = ActivatorUtilities.CreateInstance<SnapshotService>(service.Services, Options.Create(new JellyDockOptions { VmPath = dir }));
        // CheckAsync is private, so it is found by reflection. Each call is one awaited pass of
        // the loop, and the test decides when passes happen.
        Task Pass() => (Task)typeof(SnapshotService).GetMethod("CheckAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(loop, [CancellationToken.None])!;
        try
        {
            await PowerShellRunner.RunAsync(string.Concat(new[] { "jellydock-auto-tsnap2", "jellydock-auto-tsnap1", "tsnap-manual" }
                .Select(n => $"Checkpoint-VM -Name {PowerShellRunner.Q(Node)} -SnapshotName {n}\n")));
            // Taken 2 and 1 days ago.
            var path = Environment.GetEnvironmentVariable("JELLYDOCK_HYPERV_STATE")!;
            var state = JsonNode.Parse(File.ReadAllText(path))!;
            foreach (var s in state["snapshots"]!.AsArray())
                if (s!["Name"]!.GetValue<string>() is var n && n.StartsWith("jellydock-auto-tsnap"))
                    s["CreationTime"] = DateTime.UtcNow.AddDays(-(n[^1] - '0')).ToString("o");
            // Written back so HyperVService reads the backdated times.
            File.WriteAllText(path, state.ToJsonString());

            // Null means the schedule was accepted. 00:00 is already past today, so a snapshot is
            // due.
            Assert.Null(loop.SetSchedule(Node, true, "00:00", 2));
            await Pass();
            await Pass(); // taken today: not again
            var names = (await hyperV.GetSnapshotsAsync(Node)).Select(s => s.Name).ToArray();
            Assert.Equal(3, names.Length);
            // Three remain. The two-day-old automatic snapshot was pruned to honour keep 2, while
            // the manual one stays; the assertion expects creation order.
            Assert.Equal(["jellydock-auto-tsnap1", "tsnap-manual"], names[..2]);
            Assert.StartsWith(HyperVService.AutoPrefix + DateTime.Now.ToString("yyyyMMdd-"), names[2]);
        }
        finally
        {
            await RemoveMineAsync();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void IsDueOncePerDayAfterItsTime()
    {
        // A fixed local 10:00, so every schedule time below is compared against it.
        var now = new DateTime(2025, 6, 2, 10, 0, 0, DateTimeKind.Local);
        SnapshotInfo Taken(bool auto, int daysAgo) => new("id", "n", now.AddDays(-daysAgo), auto, "Standard", false);
        var on = new SnapshotSchedule(true, "09:30", 7);

        Assert.True(SnapshotService.IsDue(on, now, []));
        // An automatic snapshot from yesterday and a manual one from today do not stop today's
        // snapshot.
        Assert.True(SnapshotService.IsDue(on, now, [Taken(true, 1), Taken(false, 0)]));
        Assert.False(SnapshotService.IsDue(on, now, [Taken(true, 0)]));
        // The same instant given in UTC still counts as taken today.
        Assert.False(SnapshotService.IsDue(on, now, [Taken(true, 0) with { Created = now.ToUniversalTime() }]));
        Assert.False(SnapshotService.IsDue(on with { Time = "10:30" }, now, []));
        Assert.False(SnapshotService.IsDue(on with { Enabled = false }, now, []));
        // A time that does not parse makes IsDue false rather than throwing.
        Assert.False(SnapshotService.IsDue(on with { Time = "soon" }, now, []));
    }
}
