using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using JellyDock.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace JellyDock.Tests;

/// <summary>The real program, as Program.cs joins it, against the stand-ins that stubs/up.sh brought up
/// (the README's test command sources stubs/env.sh first). Every test of the collection shares one instance.</summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public const string AdminName = "admin";
    public const string AdminPassword = "correct horse battery";

    /// <summary>
    /// A new temporary folder per fixture keeps VM files, state and logs apart between runs;
    /// DisposeAsync removes it.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("jellydock-test-").FullName;
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Admin { get; private set; } = null!;
    public IServiceProvider Services => Factory.Services;
    /// <summary>
    /// Index 0 throws on an empty store, so the fixture expects at least one node to be registered.
    /// </summary>
    public Node Node => Services.GetRequiredService<NodeStore>().All()[0];

    /// <summary>A Docker client for the default node, made as the program makes it.</summary>
    public Docker.DotNet.DockerClient Docker() => Services.GetRequiredService<DockerClientFactory>().Create(Node);

    public async Task InitializeAsync()
    {
        // These are set before the first client below builds the host, because the program reads
        // its configuration when the host starts.
        Environment.SetEnvironmentVariable("JellyDock__VmPath", DataDir);
        Environment.SetEnvironmentVariable("JellyDock__OpenBrowser", "false");
        // A Hyper-V stand-in of its own, seeded afresh with the one running VM.
        Environment.SetEnvironmentVariable("JELLYDOCK_HYPERV_STATE", Path.Combine(DataDir, "hyperv.json"));
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
            b.ConfigureServices(s => s.AddTransient<IStartupFilter, LoopbackFilter>()));
        Admin = Client();
        var setup = await Admin.PostAsJsonAsync("/api/auth/setup", new { username = AdminName, password = AdminPassword });
        Assert.Equal(HttpStatusCode.OK, setup.StatusCode);
    }

    /// <summary>A client with its own cookie jar that sends the header the CSRF check asks for.</summary>
    public HttpClient Client()
    {
        var client = Factory.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });
        client.DefaultRequestHeaders.Add("X-JellyDock", "1");
        return client;
    }

    /// <summary>A controller the way MVC builds it, for the calls that the licence gate refuses over HTTP.</summary>
    public T Controller<T>(string role = "admin", string userId = "") where T : ControllerBase
    {
        var scope = Services.CreateScope();
        var controller = ActivatorUtilities.CreateInstance<T>(scope.ServiceProvider);
        // A non-null authentication type makes the identity count as authenticated. The role
        // string is also used as the user name, and the user id defaults to empty.
        var user = new ClaimsPrincipal(new ClaimsIdentity(
        [
            new Claim(ClaimTypes.NameIdentifier, userId), new Claim(ClaimTypes.Name, role), new Claim(ClaimTypes.Role, role)
        ], "test"));
        controller.ControllerContext = new ControllerContext
        {
            HttpContext = new DefaultHttpContext { User = user, RequestServices = scope.ServiceProvider }
        };
        return controller;
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        // An IOException, such as a file still held open, leaves the folder behind instead of
        // failing the run.
        try { Directory.Delete(DataDir, true); } catch (IOException) { }
    }

    // The test server has no remote address; the first administrator may only be made from loopback.
    private sealed class LoopbackFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            // ??= only fills in a missing address, never replaces a real one. Registering before
            // next(app) puts this ahead of the program's own middleware.
            app.Use((HttpContext ctx, RequestDelegate go) => { ctx.Connection.RemoteIpAddress ??= IPAddress.Loopback; return go(ctx); });
            next(app);
        };
    }
}

[CollectionDefinition("service")]
public class ServiceCollection : ICollectionFixture<ServiceFixture>;
