/*
 * Runs real busybox containers on the fixture's node and drives the container endpoints as
 * administrator: listing, logs, stop, start, restart, removal with volumes, and the overview of
 * nodes and published ports. Docker is queried directly to confirm each effect, and every test
 * removes its containers and volume in a finally block.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Controllers;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

[Collection("service")]
public class ContainersTests(ServiceFixture service)
{
    private string Url => "/api/nodes/" + service.Node.Name + "/containers";


    // Stops at once on SIGTERM, so stop and restart do not wait out the 10 s grace.
    private static CreateContainerParameters Busybox(string name) => new()
    {
        Name = name, Image = "busybox:latest", Cmd = ["sh", "-c", "trap exit TERM; echo hello; sleep 300 & wait"],
        Labels = new Dictionary<string, string>(), HostConfig = new HostConfig(),
    };

    /// <summary>
    /// Creates the container and starts it unless start is false; returns the id Docker assigned.
    /// </summary>
    private async Task<string> RunAsync(DockerClient docker, CreateContainerParameters p, bool start = true)
    {
        var id = (await docker.Containers.CreateContainerAsync(p)).ID;
        if (start) await docker.Containers.StartContainerAsync(id, new ContainerStartParameters());
        return id;
    }

    /// <summary>
    /// Not-found is ignored, so cleanup works however far the test got.
    /// </summary>
    private static async Task RemoveAsync(DockerClient docker, params string[] names)
    {
        foreach (var name in names)
            try { await docker.Containers.RemoveContainerAsync(name, new ContainerRemoveParameters { Force = true }); }
            catch (DockerContainerNotFoundException) { }
    }

    private async Task<JsonElement[]> ListAsync() => (await service.Admin.GetFromJsonAsync<JsonElement[]>(Url))!;

    private async Task<bool> RunningAsync(DockerClient docker, string id) =>
        (await docker.Containers.InspectContainerAsync(id)).State.Running;

    [Fact]
    public async Task ListLogsStopStartRestartRemove()
    {
        using var docker = service.Docker();
        var app = Busybox("tnodes-app");
        // The compose labels come back as the listed container's project and service.
        app.Labels["com.docker.compose.project"] = "tnodes-proj";
        app.Labels["com.docker.compose.service"] = "web";
        app.HostConfig.Mounts = [new Mount { Type = "volume", Source = "tnodes-vol", Target = "/data" }];
        var helper = Busybox("tnodes-helper");
        // A container with this label must not appear in the list at all.
        helper.Labels["jellydock.internal"] = "true";
        try
        {
            var id = await RunAsync(docker, app);
            await RunAsync(docker, helper, start: false);

            var list = await ListAsync();
            Assert.DoesNotContain(list, c => c.GetProperty("name").GetString() == "tnodes-helper");
            var listed = Assert.Single(list, c => c.GetProperty("name").GetString() == "tnodes-app");
            Assert.Equal(id, listed.GetProperty("id").GetString());
            Assert.Equal("running", listed.GetProperty("state").GetString());
            Assert.Equal("tnodes-proj", listed.GetProperty("project").GetString());
            Assert.Equal("web", listed.GetProperty("service").GetString());

            var logs = "";
            // Polls up to 20 times, 250 ms apart, about 5 seconds in all, because "hello" may not
            // be in the log yet right after start.
            for (var i = 0; i < 20 && !logs.Contains("hello"); i++, await Task.Delay(250))
                logs = await service.Admin.GetStringAsync($"{Url}/{id}/logs?tail=10");
            Assert.Contains("hello", logs);

            // Deleting a running container is refused with 409.
            Assert.Equal(HttpStatusCode.Conflict, (await service.Admin.DeleteAsync($"{Url}/{id}")).StatusCode);

            Assert.Equal(HttpStatusCode.NoContent, (await service.Admin.PostAsync($"{Url}/{id}/stop", null)).StatusCode);
            Assert.False(await RunningAsync(docker, id));
            // Starting may add a running container, which the Free plan counts: taken behind the gate.
            Assert.IsType<NoContentResult>(await service.Controller<NodesController>().StartContainer(service.Node.Name, id, default));
            Assert.True(await RunningAsync(docker, id));
            // The start time is kept so that a real restart can be told from a no-op: it must
            // change.
            var started = (await docker.Containers.InspectContainerAsync(id)).State.StartedAt;
            Assert.Equal(HttpStatusCode.NoContent, (await service.Admin.PostAsync($"{Url}/{id}/restart", null)).StatusCode);
            var after = (await docker.Containers.InspectContainerAsync(id)).State;
            Assert.True(after.Running && after.StartedAt != started);

            // Stopped straight through Docker so the delete goes through; with volumes=true the
            // named volume is removed too, reported in RemovedVolumes, and inspecting it then
            // fails.
            await docker.Containers.StopContainerAsync(id, new ContainerStopParameters());
            var removed = await service.Admin.DeleteAsync($"{Url}/{id}?volumes=true");
            Assert.Equal(HttpStatusCode.OK, removed.StatusCode);
            var result = await removed.Content.ReadFromJsonAsync<NodesController.RemoveResult>();
            Assert.Equal(["tnodes-vol"], result!.RemovedVolumes);
            Assert.DoesNotContain(await ListAsync(), c => c.GetProperty("id").GetString() == id);
            await Assert.ThrowsAnyAsync<DockerApiException>(() => docker.Volumes.InspectAsync("tnodes-vol"));
        }
        finally
        {
            await RemoveAsync(docker, "tnodes-app", "tnodes-helper");
            // The volume may be gone already, so API errors here are ignored.
            try { await docker.Volumes.RemoveAsync("tnodes-vol", true); } catch (DockerApiException) { }
        }
    }

    [Fact]
    public async Task OverviewShowsNodesAndPublishedPorts()
    {
        using var docker = service.Docker();
        var web = Busybox("tnodes-ov");
        web.ExposedPorts = new Dictionary<string, EmptyStruct> { ["80/tcp"] = default };
        // Publishes container port 80/tcp on host port 47311, which the overview must list with
        // its container and node.
        web.HostConfig.PortBindings = new Dictionary<string, IList<PortBinding>> { ["80/tcp"] = [new PortBinding { HostPort = "47311" }] };
        try
        {
            var id = await RunAsync(docker, web);
            var overview = await service.Admin.GetFromJsonAsync<Overview>("/api/overview");

            // The overview lists the same nodes as NodeStore.All, in the same order.
            Assert.Equal(service.Services.GetRequiredService<NodeStore>().All().Select(n => n.Name), overview!.Nodes.Select(n => n.Name));
            var node = overview.Nodes.Single(n => n.Name == service.Node.Name);
            Assert.Equal((service.Node.Name, "Running", true, service.Node.Ip, true), (node.Name, node.State, node.IsRunning, node.IpAddress, node.Reachable));
            // At least the container started here is running, and the total can't be below the
            // running count.
            Assert.True(node.RunningContainers >= 1 && node.Containers >= node.RunningContainers);

            var port = Assert.Single(overview.Ports, p => p.HostPort == 47311);
            Assert.Equal((80, "tcp", service.Node.Name, "tnodes-ov", id, "forwarded"),
                (port.ContainerPort, port.Protocol, port.Node, port.Container, port.ContainerId, port.Status));
        }
        finally { await RemoveAsync(docker, "tnodes-ov"); }
    }
}
