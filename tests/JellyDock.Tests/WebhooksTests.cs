/*
 * Covers webhook management and delivery. Creating over HTTP gets 402, while WebhooksController,
 * called directly, creates, updates, tests and deletes hooks. Deliveries go to Receiver, a local
 * HttpListener that keeps only bodies signed with HMAC-SHA256 under "tfwd-secret". The main test
 * starts busybox containers and stops the node VM, then polls the receiver for crashed, stopped
 * and offline events. The other tests check refusal of deliveries to a node's Docker API port,
 * input validation, and the private static Matches filter through table rows.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Docker.DotNet.Models;
using JellyDock.Controllers;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace JellyDock.Tests;

[Collection("service")]
public class WebhooksTests(ServiceFixture service)
{
    /// <summary>
    /// Empty node filter; EventRules shows an empty list puts no node restriction on a hook.
    /// </summary>
    private static readonly List<string> NoFilter = [];

    [Fact]
    public async Task WebhookIsManagedAndDeliversContainerAndNodeEvents()
    {
        Assert.Equal(HttpStatusCode.OK, (await service.Admin.GetAsync("/api/webhooks")).StatusCode);
        // Listing works over HTTP, but creating is refused with 402.
        var refused = await service.Admin.PostAsJsonAsync("/api/webhooks", Input("x", "http://127.0.0.1:1/"));
        Assert.Equal(HttpStatusCode.PaymentRequired, refused.StatusCode);

        using var receiver = new Receiver();
        var hooks = service.Controller<WebhooksController>();
        // Created with a secret; Input limits containers to tfwd-hook-*, so only this test's
        // containers match.
        var hook = Value<WebhookDto>(hooks.Create(Input("tfwd-hook", receiver.Url, "tfwd-secret")));
        string? crash = null, clean = null;
        try
        {
            using var docker = service.Docker();
            // Long enough for the monitor to see them running first.
            crash = await RunAsync(docker, "tfwd-hook-crash", "echo tfwd-boom; sleep 12; exit 3");
            clean = await RunAsync(docker, "tfwd-hook-clean", "sleep 12");

            // An empty secret keeps the one already set.
            var updated = Value<WebhookDto>(hooks.Update(hook.Id, Input("tfwd-renamed", receiver.Url, "")));
            Assert.True(updated.HasSecret);
            var test = Value<Delivery>(await hooks.Test(hook.Id));
            Assert.True(test.Ok, test.Error);
            // Receiver keeps only correctly signed bodies, so receiving this proves the earlier
            // secret is still used after the update.
            Assert.Equal("test", (await receiver.WaitAsync(b => b.GetProperty("type").GetString() == "test")).GetProperty("type").GetString());

            var crashed = await receiver.WaitAsync(b => b.GetProperty("type").GetString() == WebhookEvents.ContainerCrashed);
            Assert.Equal("tfwd-hook-crash", crashed.GetProperty("container").GetProperty("name").GetString());
            // The crash container exits with 3 after echoing tfwd-boom, and the event carries
            // both.
            Assert.Equal(3, crashed.GetProperty("exitCode").GetInt32());
            Assert.Contains("tfwd-boom", crashed.GetProperty("log").GetString());
            // sleep ends with 0, and that container arrives as ContainerStopped, not crashed.
            var stopped = await receiver.WaitAsync(b => b.GetProperty("type").GetString() == WebhookEvents.ContainerStopped);
            Assert.Equal("tfwd-hook-clean", stopped.GetProperty("container").GetProperty("name").GetString());

            // Stopping the VM makes the node go offline. The inner finally restarts it even if the
            // wait times out, so later tests in the collection find it running.
            await PowerShellRunner.RunAsync($"Stop-VM -Name {PowerShellRunner.Q(service.Node.Name)} -Force");
            try
            {
                var offline = await receiver.WaitAsync(b => b.GetProperty("type").GetString() == WebhookEvents.NodeOffline);
                Assert.Equal(service.Node.Name, offline.GetProperty("node").GetProperty("name").GetString());
            }
            finally { await StartNodeAsync(); }
        }
        finally
        {
            using var docker = service.Docker();
            // OfType skips containers whose creation never happened.
            foreach (var id in new[] { crash, clean }.OfType<string>())
                await docker.Containers.RemoveContainerAsync(id, new ContainerRemoveParameters { Force = true });
            Assert.IsType<NoContentResult>(hooks.Delete(hook.Id));
        }
        // After Delete answers 204, the list no longer has the hook.
        Assert.DoesNotContain(Value<IEnumerable<WebhookDto>>(hooks.List()), w => w.Id == hook.Id);
    }

    [Fact]
    public async Task DeliveryToANodeDockerApiIsRefused()
    {
        var hooks = service.Controller<WebhooksController>();
        // The hook is disabled, yet Test still tries the URL, and the node's port 2375 is refused
        // with a Docker API error.
        var hook = Value<WebhookDto>(hooks.Create(Input("tfwd-docker", $"http://{service.Node.Ip}:2375/containers/json") with { Enabled = false }));
        try
        {
            var d = Value<Delivery>(await hooks.Test(hook.Id));
            Assert.False(d.Ok);
            Assert.Contains("Docker API", d.Error);
        }
        finally { hooks.Delete(hook.Id); }

        // The plain port is a setting: on another port it is refused the same way.
        var moved = ActivatorUtilities.CreateInstance<WebhookService>(service.Services, Options.Create(new JellyDockOptions { DockerPort = 2377 }));
        // A separate WebhookService whose DockerPort is 2377 refuses that port the same way.
        // TestAsync takes a Webhook record directly, without the controller.
        var other = await moved.TestAsync(new Webhook("tfwd-moved", "h", $"http://{service.Node.Ip}:2377/containers/json", "generic", "", false, false, [], [], []));
        Assert.Contains("Docker API", other.Error);
    }

    [Fact]
    public void InvalidWebhooksAreRejected()
    {
        var hooks = service.Controller<WebhooksController>();
        var ok = Input("tfwd-bad", "http://127.0.0.1:1/");
        // Each case changes one field of a valid input: blank name, ftp scheme, relative URL,
        // unknown format, no events, unknown event, unknown node. All get 400.
        foreach (var bad in new[]
        {
            ok with { Name = " " }, ok with { Url = "ftp://127.0.0.1/" }, ok with { Url = "hook" }, ok with { Format = "teams" },
            ok with { Events = [] }, ok with { Events = ["die"] }, ok with { Nodes = ["tfwd-nowhere"] },
        })
            Assert.IsType<BadRequestObjectResult>(hooks.Create(bad));
        // Updating an unknown id gives 404.
        Assert.IsType<NotFoundObjectResult>(hooks.Update("tfwd-none", ok));
    }

    // Which hooks an event goes to: subscribed event, enabled, ignore-expected, node and container filters.
    [Theory]
    [InlineData(WebhookEvents.ContainerCrashed, true, false, false, "", "", "web-1", true)]
    [InlineData(WebhookEvents.ContainerStarted, true, false, false, "", "", "web-1", false)]
    [InlineData(WebhookEvents.ContainerCrashed, false, false, false, "", "", "web-1", false)]
    [InlineData(WebhookEvents.ContainerStopped, true, true, true, "", "", "web-1", false)]
    [InlineData(WebhookEvents.ContainerStopped, true, false, true, "", "", "web-1", true)]
    [InlineData(WebhookEvents.ContainerCrashed, true, false, false, "dockerhost", "", "web-1", true)]
    [InlineData(WebhookEvents.ContainerCrashed, true, false, false, "Other", "", "web-1", false)]
    [InlineData(WebhookEvents.ContainerCrashed, true, false, false, "", "WEB-*", "web-1", true)]
    [InlineData(WebhookEvents.ContainerCrashed, true, false, false, "", "web-*", "db-web-1", false)]
    [InlineData(WebhookEvents.NodeOffline, true, false, false, "", "web-*", null, true)]
    public void EventRules(string type, bool enabled, bool ignoreExpected, bool expected, string node, string containers, string? container, bool delivered)
    {
        // The hook subscribes to crashed, stopped and offline only, so the ContainerStarted row is
        // not delivered. An empty string in a row means no filter.
        var hook = new Webhook("id", "h", "http://127.0.0.1/", "generic", "", enabled, ignoreExpected,
            [WebhookEvents.ContainerCrashed, WebhookEvents.ContainerStopped, WebhookEvents.NodeOffline],
            node == "" ? [] : [node], containers == "" ? [] : [containers]);
        // The event comes from node "DockerHost". Rows show node and container filters match
        // case-insensitively, "web-*" must match the whole name (not db-web-1), and a node event
        // with a null container passes a container filter.
        var ev = new WebhookEvent(type, DateTime.UtcNow, "DockerHost", "10.77.0.2", null!, container!, null, null, null, null, expected, null);
        var matches = typeof(WebhookService).GetMethod("Matches", BindingFlags.NonPublic | BindingFlags.Static)!;
        Assert.Equal(delivered, (bool)matches.Invoke(null, [hook, ev])!);
    }

    /// <summary>
    /// Generic format, enabled, ignoreExpected off, three events, no node filter, containers
    /// tfwd-hook-*. The secret defaults to null.
    /// </summary>
    private static WebhookInput Input(string name, string url, string? secret = null) =>
        new(name, url, "generic", secret, true, false,
            [WebhookEvents.ContainerCrashed, WebhookEvents.ContainerStopped, WebhookEvents.NodeOffline], NoFilter, ["tfwd-hook-*"]);

    /// <summary>
    /// Fails unless the result is 200 OK, then casts its value.
    /// </summary>
    private static T Value<T>(IActionResult result) => (T)Assert.IsType<OkObjectResult>(result).Value!;

    private static async Task<string> RunAsync(Docker.DotNet.DockerClient docker, string name, string script)
    {
        // Starts the container without waiting for it.
        var c = await docker.Containers.CreateContainerAsync(new CreateContainerParameters { Name = name, Image = "busybox:latest", Cmd = ["sh", "-c", script] });
        await docker.Containers.StartContainerAsync(c.ID, new ContainerStartParameters());
        return c.ID;
    }

    private async Task StartNodeAsync()
    {
        await PowerShellRunner.RunAsync($"Start-VM -Name {PowerShellRunner.Q(service.Node.Name)}");
        var hyperV = service.Services.GetRequiredService<HyperVService>();
        // Polls every 500 ms, at most 20 times (about 10 s). If the VM is still not Running after
        // that, it returns without failing.
        for (var i = 0; i < 20 && (await hyperV.GetStatesAsync())[service.Node.Name] != "Running"; i++) await Task.Delay(500);
    }

    /// <summary>A local HTTP receiver that keeps the bodies whose signature is right for "tfwd-secret".</summary>
    private sealed class Receiver : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly ConcurrentQueue<JsonElement> _bodies = new();
        public string Url { get; }

        public Receiver()
        {
            // Port 0 lets the OS pick a free port. The probe listener is stopped so HttpListener
            // can bind that URL.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = Task.Run(LoopAsync);
        }

        private async Task LoopAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener, and the loop ends.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var body = await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
                // HMAC-SHA256 of the raw body, compared with the header as "sha256=" plus
                // lowercase hex. Bodies that fail still get 204 but are not kept.
                var mac = HMACSHA256.HashData("tfwd-secret"u8.ToArray(), Encoding.UTF8.GetBytes(body));
                if (ctx.Request.Headers["X-JellyDock-Signature"] == "sha256=" + Convert.ToHexString(mac).ToLowerInvariant())
                    _bodies.Enqueue(JsonDocument.Parse(body).RootElement.Clone());
                ctx.Response.StatusCode = 204;
                ctx.Response.Close();
            }
        }

        public async Task<JsonElement> WaitAsync(Func<JsonElement, bool> match)
        {
            // Up to 80 rounds of 500 ms, about 40 s. Kept bodies are never removed, so an earlier
            // delivery can satisfy a later wait.
            for (var i = 0; i < 80; i++)
            {
                foreach (var b in _bodies) if (match(b)) return b;
                await Task.Delay(500);
            }
            throw new TimeoutException("No signed delivery arrived.");
        }

        public void Dispose() => _listener.Close();
    }
}
