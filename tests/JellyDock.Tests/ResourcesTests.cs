/*
 * Exercises the image, volume and network endpoints of the fixture's node. Each case first
 * prepares Docker state through a Docker.DotNet client made by the fixture, then checks what the
 * program's JSON lists report. The List helper reads any of the three lists under the node's path.
 * Names the tests create begin with "tres-". The volume and network cases end by pruning so those
 * names are gone again, and the image case ends by checking that the busybox, alpine and nginx
 * tags that the other tests use are still there.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Services;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

[Collection("service")]
public class ResourcesTests(ServiceFixture service)
{
    private string Api => $"/api/nodes/{service.Node.Name}";

    /// <summary>
    /// Decodes into raw JsonElements so the tests read fields by their camelCase names without
    /// DTOs.
    /// </summary>
    private async Task<JsonElement[]> List(string what) =>
        (await service.Admin.GetFromJsonAsync<JsonElement[]>($"{Api}/{what}"))!;

    [Fact]
    public async Task ImagesPullRemoveAndPrune()
    {
        // A reference whose ':' is the registry port: the tag must default to latest.
        const string pulled = "10.77.0.1:5000/busybox:latest";
        var pull = await service.Admin.PostAsJsonAsync($"{Api}/images/pull", new { image = "10.77.0.1:5000/busybox" });
        Assert.Equal(HttpStatusCode.NoContent, pull.StatusCode);
        // The pulled image must appear with the registry reference plus ":latest" among its tags.
        Assert.Contains(await List("images"), i => i.GetProperty("tags").EnumerateArray().Any(t => t.GetString() == pulled));

        var missing = await service.Admin.PostAsJsonAsync($"{Api}/images/pull", new { image = "10.77.0.1:5000/tres-nosuch:1" });
        // A repository the registry lacks answers 404, and the error text names that repository.
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        Assert.Contains("tres-nosuch", (await missing.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // An error the daemon reports within the pull's stream: a layer gone from the registry.
        using var docker = service.Docker();
        const string broken = "10.77.0.1:5000/tres-broken";
        // The 100000 random bytes make a layer whose blob no other image shares, so deleting it
        // from the registry breaks only this image.
        var made = await docker.Containers.CreateContainerAsync(new CreateContainerParameters { Image = "busybox:latest", Cmd = ["sh", "-c", "head -c 100000 /dev/urandom > /junk"] });
        try
        {
            await docker.Containers.StartContainerAsync(made.ID, new ContainerStartParameters());
            // Waits for the shell to finish writing /junk, so the commit captures the file in its
            // new layer.
            await docker.Containers.WaitContainerAsync(made.ID);
            await docker.Images.CommitContainerChangesAsync(new CommitContainerChangesParameters { ContainerID = made.ID, RepositoryName = broken, Tag = "1" });
        }
        finally { await docker.Containers.RemoveContainerAsync(made.ID, new ContainerRemoveParameters { Force = true }); }
        await docker.Images.PushImageAsync(broken, new ImagePushParameters { Tag = "1" }, new AuthConfig(), new Progress<JSONMessage>());
        // Drops the local copy, so the later pull has to fetch every layer from the registry.
        await docker.Images.DeleteImageAsync(broken + ":1", new ImageDeleteParameters());
        using (var registry = new HttpClient())
        {
            // Asks for a v2 manifest, whose layers array lists blob digests base first, so the
            // last entry is the layer the commit added.
            registry.DefaultRequestHeaders.Add("Accept", "application/vnd.docker.distribution.manifest.v2+json");
            // Strips "sha256:"; the registry files each blob under the first two hex characters of
            // its digest, then the full digest, then "data".
            var layer = (await registry.GetFromJsonAsync<JsonElement>("http://10.77.0.1:5000/v2/tres-broken/manifests/1"))
                .GetProperty("layers").EnumerateArray().Last().GetProperty("digest").GetString()!["sha256:".Length..];
            File.Delete($"/var/lib/jdnode-registry/docker/registry/v2/blobs/sha256/{layer[..2]}/{layer}/data");
        }
        // The manifest still resolves but one layer cannot be fetched, so the error arrives inside
        // the pull stream and the program answers 400 rather than 404.
        var partial = await service.Admin.PostAsJsonAsync($"{Api}/images/pull", new { image = broken + ":1" });
        Assert.Equal(HttpStatusCode.BadRequest, partial.StatusCode);

        // Removing by tag only untags: the image stays for busybox:latest and alpine:3.20.
        Assert.Equal(HttpStatusCode.NoContent, (await service.Admin.DeleteAsync($"{Api}/images?id={Uri.EscapeDataString(pulled)}")).StatusCode);
        // The tag list must lose the pulled reference while busybox:latest is still listed.
        var images = await List("images");
        Assert.DoesNotContain(images, i => i.GetProperty("tags").EnumerateArray().Any(t => t.GetString() == pulled));
        Assert.Contains(images, i => i.GetProperty("tags").EnumerateArray().Any(t => t.GetString() == "busybox:latest"));

        // A dangling image of our own: an untagged commit of a container.
        var c = await docker.Containers.CreateContainerAsync(new CreateContainerParameters { Image = "busybox:latest", Name = "tres-commit" });
        string dangling;
        // Committing without a repository name yields an untagged image, which the list must flag
        // as dangling; the container is force-removed in the finally block either way.
        try { dangling = (await docker.Images.CommitContainerChangesAsync(new CommitContainerChangesParameters { ContainerID = c.ID, Changes = ["LABEL tres=1"] })).ID; }
        finally { await docker.Containers.RemoveContainerAsync(c.ID, new ContainerRemoveParameters { Force = true }); }
        Assert.True((await List("images")).Single(i => i.GetProperty("id").GetString() == dangling).GetProperty("dangling").GetBoolean());

        var prune = await service.Admin.PostAsync($"{Api}/images/prune", null);
        Assert.Equal(HttpStatusCode.OK, prune.StatusCode);
        // At least one image is removed by the prune, and the dangling commit is among them.
        Assert.True((await prune.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("removed").GetInt32() >= 1);
        Assert.DoesNotContain(await List("images"), i => i.GetProperty("id").GetString() == dangling);
        // The sum counts the three tags across all images, so it is 3 wherever they sit, and the
        // untag and prune left them in place.
        Assert.Equal(3, (await List("images")).Sum(i => i.GetProperty("tags").EnumerateArray()
            .Count(t => t.GetString() is "busybox:latest" or "alpine:3.20" or "nginx:1.27-alpine")));
    }

    [Fact]
    public async Task VolumesListRemoveAndPrune()
    {
        using var docker = service.Docker();
        await docker.Volumes.CreateAsync(new VolumesCreateParameters { Name = "tres-used" });
        await docker.Volumes.CreateAsync(new VolumesCreateParameters { Name = "tres-free" });
        // tres-used is bound into a container that is created but not started, while tres-free is
        // bound into none.
        var c = await docker.Containers.CreateContainerAsync(new CreateContainerParameters
        {
            Image = "busybox:latest", Name = "tres-volc", HostConfig = new HostConfig { Binds = ["tres-used:/data"] }
        });
        try
        {
            var used = (await List("volumes")).Single(v => v.GetProperty("name").GetString() == "tres-used");
            // Size must arrive as a JSON number, and usedBy lists the container by its name, not
            // its ID.
            Assert.Equal(JsonValueKind.Number, used.GetProperty("size").ValueKind);
            Assert.Equal(["tres-volc"], used.GetProperty("usedBy").EnumerateArray().Select(x => x.GetString()));

            // A volume a container still binds is refused with 409, while the unbound one goes
            // with 204.
            Assert.Equal(HttpStatusCode.Conflict, (await service.Admin.DeleteAsync($"{Api}/volumes/tres-used")).StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, (await service.Admin.DeleteAsync($"{Api}/volumes/tres-free")).StatusCode);
        }
        finally { await docker.Containers.RemoveContainerAsync(c.ID, new ContainerRemoveParameters { Force = true }); }

        // Once the container is gone tres-used is unused too, so the prune must remove it and
        // leave no tres- volume behind.
        var prune = await service.Admin.PostAsync($"{Api}/volumes/prune", null);
        Assert.Equal(HttpStatusCode.OK, prune.StatusCode);
        Assert.True((await prune.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("removed").GetInt32() >= 1);
        Assert.DoesNotContain(await List("volumes"), v => v.GetProperty("name").GetString()!.StartsWith("tres-"));
    }

    [Fact]
    public async Task NetworksListCreateRemoveAndPrune()
    {
        // The default bridge network must be listed with builtIn set.
        Assert.True((await List("networks")).Single(n => n.GetProperty("name").GetString() == "bridge").GetProperty("builtIn").GetBoolean());

        foreach (var name in new[] { "tres-net", "tres-idle" })
        {
            // tres-net gets a fixed /24 subnet, tres-idle none; both must answer 200.
            var made = await service.Admin.PostAsJsonAsync($"{Api}/networks", new { name, subnet = name == "tres-net" ? "10.123.77.0/24" : null });
            Assert.Equal(HttpStatusCode.OK, made.StatusCode);
        }
        var net = (await List("networks")).Single(n => n.GetProperty("name").GetString() == "tres-net");
        // The list reports the chosen subnet back and marks the new network as not built in.
        Assert.Equal("10.123.77.0/24", net.GetProperty("subnet").GetString());
        Assert.False(net.GetProperty("builtIn").GetBoolean());

        Assert.Equal(HttpStatusCode.NoContent, (await service.Admin.DeleteAsync($"{Api}/networks/tres-net")).StatusCode);
        // A created network deletes with 204, while the built-in host network is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await service.Admin.DeleteAsync($"{Api}/networks/host")).StatusCode);

        // No container uses tres-idle, so the prune removes it, and bridge survives.
        var prune = await service.Admin.PostAsync($"{Api}/networks/prune", null);
        Assert.Equal(HttpStatusCode.OK, prune.StatusCode);
        var names = (await List("networks")).Select(n => n.GetProperty("name").GetString()).ToList();
        Assert.DoesNotContain("tres-idle", names);
        Assert.Contains("bridge", names);
    }

    // Refused before Docker is asked: names, Docker's own networks, drivers and subnets.
    [Theory]
    [InlineData("-tres", null, null, HttpStatusCode.BadRequest)]
    [InlineData("tres net", null, null, HttpStatusCode.BadRequest)]
    [InlineData("", null, null, HttpStatusCode.BadRequest)]
    [InlineData("bridge", null, null, HttpStatusCode.Conflict)]
    [InlineData("host", null, null, HttpStatusCode.Conflict)]
    [InlineData("none", null, null, HttpStatusCode.Conflict)]
    [InlineData("tres-x", "overlay", null, HttpStatusCode.BadRequest)]
    [InlineData("tres-x", null, "172.30.0.0", HttpStatusCode.BadRequest)]
    public async Task NetworkCreateRules(string name, string? driver, string? subnet, HttpStatusCode expected)
    {
        // A leading hyphen, a space or an empty name gives 400; bridge, host and none give 409;
        // the overlay driver and a subnet with no prefix length give 400.
        var r = await service.Admin.PostAsJsonAsync($"{Api}/networks", new { name, driver, subnet });
        Assert.Equal(expected, r.StatusCode);
    }
}
