/*
 * Exercises user administration and per-role access against the shared service fixture. One test
 * drives the user endpoints and, where HTTP refuses, the controller directly, checking name
 * normalisation, duplicate and invalid input, and the rules around the owner account. The other
 * signs in as a viewer and an operator and checks which node and container requests each role
 * reaches, using real busybox containers on the fixture's node. Every user and container made here
 * has a "tauth-" name and is removed in a finally block, so the shared store and node are left as
 * they were.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Controllers;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

[Collection("service")]
public class AccessTests(ServiceFixture service)
{
    /// <summary>
    /// Shared password for every user these tests create; SignIn uses it unless another is passed,
    /// as for the fixture's administrator.
    /// </summary>
    private const string Password = "long enough pass";
    private AuthStore Users => service.Services.GetRequiredService<AuthStore>();

    /// <summary>
    /// Reads the status code from any action result, or null when the result carries none, so 400,
    /// 409 and 204 results can be compared without knowing their concrete type.
    /// </summary>
    private static int? Code(IActionResult result) => (result as IStatusCodeActionResult)?.StatusCode;
    /// <summary>
    /// Asserts a 200 result holding a UserDto and unwraps it; any other result fails the test right
    /// here.
    /// </summary>
    private static UserDto Dto(IActionResult result) => Assert.IsType<UserDto>(Assert.IsType<OkObjectResult>(result).Value);

    /// <summary>
    /// Each call takes a fresh client, so sessions never mix; a failed login fails the test at once
    /// instead of showing up later as a 401.
    /// </summary>
    private async Task<HttpClient> SignIn(string name, string password = Password)
    {
        var client = service.Client();
        var login = await client.PostAsJsonAsync("/api/auth/login", new { username = name, password });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        return client;
    }

    [Fact]
    public async Task AdministersUsers()
    {
        var list = await service.Admin.GetFromJsonAsync<JsonElement>("/api/users");
        // The fixture's administrator must be both owner and the caller itself; the later owner
        // checks depend on this id.
        var owner = list.EnumerateArray().Single(u => u.GetProperty("username").GetString() == ServiceFixture.AdminName);
        Assert.True(owner.GetProperty("isOwner").GetBoolean());
        Assert.True(owner.GetProperty("isSelf").GetBoolean());
        var ownerId = owner.GetProperty("id").GetString()!;
        var post = await service.Admin.PostAsJsonAsync("/api/users", new { username = "tauth-new", password = Password, role = "viewer" });
        // Over HTTP the create is answered with 402, so the steps that follow call AuthController
        // directly.
        Assert.Equal(HttpStatusCode.PaymentRequired, post.StatusCode);

        // Behind the licence gate.
        var admin = service.Controller<AuthController>("admin", ownerId);
        var node = service.Node.Name;
        // The grant names one container twice, padded and in upper case; the next assertion
        // expects it stored once, trimmed and lower-cased, as "tauth-web".
        var op = Dto(admin.Create(new NewUser("tauth-op", Password, "operator", [new NodeGrant(node, false, [" tauth-web ", "TAUTH-WEB"])])));
        var viewer = Dto(admin.Create(new NewUser("tauth-view", Password, "viewer", null)));
        try
        {
            Assert.Equal(["tauth-web"], Users.FindById(op.Id)!.Grants!.Single().Containers);
            // Names clash without regard to case: "TAUTH-VIEW" collides with the existing
            // "tauth-view" and gets 409.
            Assert.Equal(409, Code(admin.Create(new NewUser("TAUTH-VIEW", Password, "viewer", null))));
            // An unknown role and a grant for a node the store lacks are both 400, and neither
            // leaves a "tauth-x" user behind.
            Assert.Equal(400, Code(admin.Create(new NewUser("tauth-x", Password, "root", null))));
            Assert.Equal(400, Code(admin.Create(new NewUser("tauth-x", Password, "operator", [new NodeGrant("no-such-node", true, [])]))));
            Assert.Null(Users.FindByName("tauth-x"));

            // A null password leaves it unchanged while the role and grants are replaced; the
            // grant with All true covers every container on the node.
            var changed = Dto(admin.Update(viewer.Id, new UserUpdate("operator", null, [new NodeGrant(node, true, [])])));
            Assert.Equal("operator", Users.FindById(viewer.Id)!.Role);
            Assert.True(changed.Grants.Single().All);

            // Another administrator may neither change nor delete the owner, nor itself.
            var other = service.Controller<AuthController>("admin", op.Id);
            // This controller carries the admin role but op's id, so it acts as an administrator
            // who is not the owner; every change or delete below must be 409.
            Assert.Equal(409, Code(other.Update(ownerId, new UserUpdate("viewer", null, null))));
            Assert.Equal(409, Code(other.Delete(ownerId)));
            Assert.Equal(409, Code(other.Update(op.Id, new UserUpdate("admin", null, null))));
            Assert.Equal(409, Code(other.Delete(op.Id)));
            Assert.Equal("operator", Users.FindById(op.Id)!.Role);

            // The owner, unlike op itself, may delete op: 204, and the store no longer finds it.
            Assert.Equal(204, Code(admin.Delete(op.Id)));
            Assert.Null(Users.FindById(op.Id));
        }
        finally { Users.Remove(op.Id); Users.Remove(viewer.Id); }
    }

    [Fact]
    public async Task RoleAndCsrfGate()
    {
        var node = service.Node.Name;
        // Builds the stop URL; the default container is the one the operator is granted.
        string Stop(string n, string container = "tauth-granted") => $"/api/nodes/{n}/containers/{container}/stop";
        // Without any session the request is 401, before roles are looked at.
        Assert.Equal(HttpStatusCode.Unauthorized, (await service.Client().GetAsync("/api/nodes")).StatusCode);
        var noHeader = await SignIn(ServiceFixture.AdminName, ServiceFixture.AdminPassword);
        // The fixture's client sends this header; without it even the administrator's POST is 403,
        // so state-changing requests need it.
        noHeader.DefaultRequestHeaders.Remove("X-JellyDock");
        Assert.Equal(HttpStatusCode.Forbidden, (await noHeader.PostAsync(Stop(node), null)).StatusCode);

        using var docker = service.Docker();
        string[] names = ["tauth-granted", "tauth-other"];
        // Force-removes both containers and ignores not-found, so the test starts and ends without
        // leftovers from an earlier run.
        async Task Clean()
        {
            foreach (var n in names)
                try { await docker.Containers.RemoveContainerAsync(n, new() { Force = true }); }
                catch (DockerContainerNotFoundException) { }
        }
        await Clean();
        foreach (var n in names)
        {
            // SIGKILL as stop signal makes the operator's stop return without a grace period.
            await docker.Containers.CreateContainerAsync(new() { Name = n, Image = "busybox:latest", Cmd = ["sleep", "300"], StopSignal = "SIGKILL" });
            await docker.Containers.StartContainerAsync(n, new());
        }
        var op = Users.Add("tauth-operator", Password, "operator")!;
        // The operator gets one grant on this node, All false, naming only "tauth-granted".
        Users.Update(op.Id, null, null, [new NodeGrant(node, false, ["tauth-granted"])]);
        var viewer = Users.Add("tauth-viewer", Password, "viewer")!;
        try
        {
            var asViewer = await SignIn("tauth-viewer");
            Assert.Equal(HttpStatusCode.OK, (await asViewer.GetAsync("/api/nodes")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await asViewer.GetAsync($"/api/nodes/{node}/containers")).StatusCode);
            // A viewer may read nodes and containers but neither stop a container nor list users.
            Assert.Equal(HttpStatusCode.Forbidden, (await asViewer.PostAsync(Stop(node), null)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await asViewer.GetAsync("/api/users")).StatusCode);

            var asOp = await SignIn("tauth-operator");
            // Anything on the ungranted container, any other node name, and the node-wide images,
            // volumes and networks are 403 for the operator.
            Assert.Equal(HttpStatusCode.Forbidden, (await asOp.PostAsync(Stop(node, "tauth-other"), null)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await asOp.GetAsync($"/api/nodes/{node}/containers/tauth-other/logs")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await asOp.DeleteAsync($"/api/nodes/{node}/containers/tauth-other")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await asOp.PostAsync(Stop("other-node"), null)).StatusCode);
            foreach (var shared in new[] { "images", "volumes", "networks" })
                Assert.Equal(HttpStatusCode.Forbidden, (await asOp.GetAsync($"/api/nodes/{node}/{shared}")).StatusCode);
            // Stopping the granted container works, and Docker confirms only that one stopped.
            Assert.Equal(HttpStatusCode.NoContent, (await asOp.PostAsync(Stop(node), null)).StatusCode);
            Assert.False((await docker.Containers.InspectContainerAsync("tauth-granted")).State.Running);
            Assert.True((await docker.Containers.InspectContainerAsync("tauth-other")).State.Running);

            Users.Remove(op.Id);
            // Removing the user ends the session it already has: the same client now gets 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await asOp.GetAsync("/api/nodes")).StatusCode);
        }
        finally
        {
            Users.Remove(op.Id);
            Users.Remove(viewer.Id);
            await Clean();
        }
    }
}
