using System.Net.Sockets;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using JellyDock.Services;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting.WindowsServices;

var webOptions = new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
};

// Returns true only when an installed JellyDock service was found stopped and a start was
// attempted. If the service is missing, Status throws and the outer catch returns false, so a
// normal launch follows.
bool StartInstalledService()
{
    try
    {
        using var service = new ServiceController("JellyDock");
        if (service.Status != ServiceControllerStatus.Stopped) return false;

        // A direct start usually needs elevation. The fallback asks for it through the shell
        // "runas" verb, which only works with UseShellExecute. If the prompt is declined,
        // Process.Start throws and the outer catch returns false.
        try { service.Start(); }
        catch
        {
            var start = new ProcessStartInfo("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"Start-Service JellyDock\"")
            {
                Verb = "runas",
                UseShellExecute = true
            };
            using var process = Process.Start(start);
            process?.WaitForExit();
        }
        return true;
    }
    catch { return false; }
}

var builder = WebApplication.CreateBuilder(webOptions);

// The installer stores service settings in ProgramData. Failing to load that file
// must not prevent a normal background service from starting.
builder.Configuration.AddJsonFile(settings =>
{
    settings.Path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JellyDock", "settings.json");
    settings.Optional = true;
    settings.ReloadOnChange = false;
    // A malformed settings file is skipped silently, so defaults apply instead of a startup crash.
    settings.OnLoadException = failed => failed.Ignore = true;
    settings.ResolveFileProvider();
});

// Network settings must exist before the listener is created and survive updates.
var vmRoot = builder.Configuration["JellyDock:VmPath"] ?? new JellyDockOptions().VmPath;
// Added after settings.json, so keys in network.json override it. Its location comes from the
// VmPath already loaded, which means network.json cannot relocate itself.
builder.Configuration.AddJsonFile(Path.Combine(vmRoot, "network.json"), optional: true, reloadOnChange: false);
builder.WebHost.UseUrls(WebAddress.ListenUrls(builder.Configuration["JellyDock:HostIp"]));
const string browserUrl = WebAddress.LocalUrl;
var launchBrowser = Environment.UserInteractive &&
    !WindowsServiceHelpers.IsWindowsService() &&
    !args.Contains("--no-browser") &&
    !string.Equals(builder.Configuration["JellyDock:OpenBrowser"], "false", StringComparison.OrdinalIgnoreCase);

if (launchBrowser && StartInstalledService())
{
    Console.WriteLine("The JellyDock service was stopped and is starting now.");
    // Waits up to 40 × 500 ms = 20 s plus up to 700 ms per probe (about 48 s at worst) for the
    // service to listen. The browser opens after that even if the service never answered.
    for (int attempt = 0; attempt < 40 && !Reachable(browserUrl); attempt++)
        Thread.Sleep(500);
    OpenBrowser(browserUrl);
    // The service now owns the port, so this process exits without building its own host.
    return;
}

// A second manual launch/service start should show the existing workspace rather
// than attempting to bind the same port again.
if (launchBrowser && Reachable(browserUrl))
{
    Console.WriteLine("JellyDock is already running: " + browserUrl);
    OpenBrowser(browserUrl);
    return;
}

// Install as a Windows Service when started by SCM. The console host keeps
// `dotnet run` development working.
builder.Host.UseWindowsService(o => o.ServiceName = "JellyDock");
builder.Logging.AddProvider(new FileLoggerProvider(builder.Configuration["JellyDock:VmPath"] ?? new JellyDockOptions().VmPath));

// Leave time for Docker commands to unwind during a service stop or update.
builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(60));

builder.Services.Configure<JellyDockOptions>(builder.Configuration.GetSection("JellyDock"));
builder.Services.AddSingleton<NodeStore>();
builder.Services.AddSingleton<HyperVService>();
builder.Services.AddSingleton<TlsStore>();
builder.Services.AddSingleton<DockerClientFactory>();
builder.Services.AddSingleton<SecureNodeService>();
builder.Services.AddSingleton<SetupService>();
builder.Services.AddSingleton<BindMountService>();
// Resolving the registered singleton makes the hosted instance the same one injected elsewhere. A
// plain AddHostedService<T> would create a second, separate instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<BindMountService>());
builder.Services.AddSingleton<DeployService>();

// Host metrics and persisted utilization history.
builder.Services.AddSingleton<StatsService>();
builder.Services.AddSingleton<StatsHistoryService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<StatsHistoryService>());
builder.Services.AddSingleton<GuestDiskService>();
builder.Services.AddSingleton<GuestTimezoneService>();
builder.Services.AddHostedService<TimezoneSync>();
builder.Services.AddSingleton<WebhookStore>();
builder.Services.AddSingleton<WebhookService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<WebhookService>());

// Licensing. Singleton, so its state persists between requests.
builder.Services.AddSingleton<LicenseService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<LicenseService>());

// Port-forwarding service. The settings store is a singleton so it is shared
// by every consumer of the persisted forwarding state.
builder.Services.AddSingleton<ForwardSettingsStore>();
builder.Services.AddSingleton<NodeLoopbackRelay>();
builder.Services.AddSingleton<PortForwardService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<PortForwardService>());
builder.Services.AddHostedService<DockerPipeService>();

// Host scheduler for the "vCPU limit" container setting. Singleton, so the
// enabled-container set it tracks survives between polls.
builder.Services.AddSingleton<VCpuEnforcer>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<VCpuEnforcer>());

// Snapshots. Singleton, so every request sees the same instance.
builder.Services.AddSingleton<SnapshotService>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<SnapshotService>());

// Keys stay protected by the Windows machine profile. Keeping the path stable
// prevents updates from orphaning authentication cookies and protected data.
var programData = builder.Configuration["JellyDock:VmPath"] ?? new JellyDockOptions().VmPath;
var keyPath = Path.Combine(programData, "keys");
SecureFiles.CreateRestricted(keyPath);
var dataProtection = builder.Services.AddDataProtection()
    .SetApplicationName("JellyDock")
    .PersistKeysToFileSystem(new DirectoryInfo(keyPath));
// DPAPI is Windows-only. On other systems the keys are written to disk without this extra
// wrapping.
if (OperatingSystem.IsWindows()) dataProtection.ProtectKeysWithDpapi(protectToLocalMachine: true);

builder.Services.AddSingleton(Microsoft.Extensions.Options.Options.Create(new LicensingOptions()));
builder.Services.AddHttpClient("license", c => c.Timeout = TimeSpan.FromSeconds(15));
builder.Services.AddHttpClient("update", c => c.Timeout = Timeout.InfiniteTimeSpan);
builder.Services.AddSingleton<UpdateService>();
builder.Services.AddSingleton<AuthStore>();
builder.Services.AddSingleton<ContainerAccess>();
builder.Services.AddSingleton<LoginThrottle>();
builder.Services.AddHostedService<LegacyCleanup>();

builder.Services.AddAuthentication("Cookies").AddCookie(o =>
{
    o.Cookie.Name = "jellydock.session";
    o.Cookie.HttpOnly = true;
    o.Cookie.SameSite = SameSiteMode.Strict;
    // SameAsRequest lets the cookie work over plain HTTP on the local listener and marks it Secure
    // only on HTTPS requests.
    o.Cookie.SecurePolicy = CookieSecurePolicy.SameAsRequest;
    o.ExpireTimeSpan = TimeSpan.FromHours(12);
    o.SlidingExpiration = true;
    // API callers get status codes instead of the default redirect to a login page.
    o.Events.OnRedirectToLogin = ctx => { ctx.Response.StatusCode = 401; return Task.CompletedTask; };
    o.Events.OnRedirectToAccessDenied = ctx => { ctx.Response.StatusCode = 403; return Task.CompletedTask; };

    // Revoke a cookie if its account was deleted or its password/role changed after
    // the cookie was minted. The Stamp is recomputed from the *current* record and
    // compared against the value embedded at login; a deleted account (FindById ->
    // null) rejects too, so a stale cookie can never resurrect it.
    o.Events.OnValidatePrincipal = async ctx =>
    {
        var store = ctx.HttpContext.RequestServices.GetRequiredService<AuthStore>();
        var id = ctx.Principal?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value ?? "";
        var user = store.FindById(id);
        var stamp = ctx.Principal?.FindFirst(JellyDock.Controllers.AuthController.StampClaim)?.Value;
        // A cookie without a stamp claim compares as null and is rejected whenever the current
        // stamp is non-null.
        if (user is null || stamp != JellyDock.Controllers.AuthController.Stamp(user))
        {
            ctx.RejectPrincipal();
            await ctx.HttpContext.SignOutAsync();
        }
    };
});

builder.Services.AddControllers();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();
var app = builder.Build();

// Tray mode: once the listener is really up, open the UI.
if (launchBrowser)
{
    app.Lifetime.ApplicationStarted.Register(() =>
    {
        OpenBrowser(browserUrl);
    });
}

if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
app.UseDefaultFiles();
var staticOptions = new StaticFileOptions
{
    // Keep the bootstrap document and hashed assets in lockstep after an upgrade.
    OnPrepareResponse = c =>
    {
        // Only index.html is kept out of caches. Hashed asset names change on each build, so they
        // can be cached freely.
        if (c.File.Name.Equals("index.html", StringComparison.OrdinalIgnoreCase))
            c.Context.Response.Headers.CacheControl = "no-cache, no-store, must-revalidate";
    }
};
app.UseStaticFiles(staticOptions);
app.UseAuthentication();

// Role gate. Admin may call anything. Viewer may only make safe reads. Operator may
// additionally control containers it has been granted, but is denied the broad mutating endpoints.
System.Text.RegularExpressions.Regex viewerReads = new(
    @"^/api/(nodes|forwards|system|license|overview)/?$|^/api/nodes/[^/]+/(containers|stats(/history)?|images|volumes|networks)/?$",
    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

// Operator container actions: start/stop/restart, logs, terminal, remove and the
// file browser. Images, volumes and networks are shared infrastructure and stay admin-only.
System.Text.RegularExpressions.Regex operatorRoutes = new(
    @"^/api/nodes/(?<node>[^/]+)/containers/(?<id>[^/]+)/(?<what>start|stop|restart|logs|terminal|files(/content|/download|/upload|/mkdir)?)/?$",
    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
System.Text.RegularExpressions.Regex operatorRemove = new(
    @"^/api/nodes/(?<node>[^/]+)/containers/(?<id>[^/]+)/?$",
    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
System.Text.RegularExpressions.Regex operatorBlocked = new(
    @"^/api/nodes/[^/]+/(images|volumes|networks)(/|$)",
    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
System.Text.RegularExpressions.Regex operatorControllerChecked = new(
    @"^/api/nodes/[^/]+/(?<kind>projects/[^/]+/update|deploy)/?$",
    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

app.Use(async (ctx, next) =>
{
    // Non-API paths such as static files and the SPA fallback bypass every role check.
    if (!ctx.Request.Path.StartsWithSegments("/api")) { await next(); return; }
    // These must stay open so the UI can learn it is signed out.
    if (ctx.Request.Path.StartsWithSegments("/api/auth/me") ||
        ctx.Request.Path.StartsWithSegments("/api/auth/login") ||
        ctx.Request.Path.StartsWithSegments("/api/auth/setup") ||
        ctx.Request.Path.StartsWithSegments("/api/auth/logout")) { await next(); return; }

    if (ctx.User.Identity?.IsAuthenticated != true)
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { error = "Sign in required." });
        return;
    }

    // CSRF defence: every state-changing call must be a same-origin XHR, because
    // a cross-site form post cannot add this header and CORS blocks cross-site XHR.
    bool isRead = HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method);
    // The header must be exactly "1". A missing header or several values fail the comparison.
    if (!isRead && ctx.Request.Headers["X-JellyDock"] != "1")
    {
        ctx.Response.StatusCode = 403;
        await ctx.Response.WriteAsJsonAsync(new { error = "Missing request header." });
        return;
    }

    string? role = ctx.User.FindFirst(System.Security.Claims.ClaimTypes.Role)?.Value;
    if (role == "operator")
    {
        string route = ctx.Request.Path.Value ?? "";
        // 1) shared infrastructure is denied outright, before any per-container
        //    allow-listing.
        if (operatorBlocked.IsMatch(route))
        {
            ctx.Response.StatusCode = 403;
            await ctx.Response.WriteAsJsonAsync(new { error = "Images, volumes and networks are not available for operators." });
            return;
        }

        // 2) container routes: allowed shape AND verified access to the container.
        var m = operatorRoutes.Match(route);
        // The bare container route only counts as removal for DELETE. Any other method on it falls
        // through to the viewer check below.
        var rem = HttpMethods.IsDelete(ctx.Request.Method) ? operatorRemove.Match(route) : System.Text.RegularExpressions.Match.Empty;
        string what = m.Success ? m.Groups["what"].Value.ToLowerInvariant() : "";

        // Removal uses the DELETE route. Start/Stop/Restart are POST-only, logs and
        // terminal are reads, and the file browser routes accept any method.
        var isPowerAction = what == "start" || what == "stop" || what == "restart";
        var isReadAction = what == "logs" || what == "terminal";
        var allowed = rem.Success ||
            (m.Success && (isPowerAction
                ? HttpMethods.IsPost(ctx.Request.Method)
                : (isReadAction ? isRead : true)));
        if (allowed)
        {
            // The removal match takes priority because only it can succeed for DELETE on the bare
            // container path.
            var cm = rem.Success ? rem : m;
            var access = ctx.RequestServices.GetRequiredService<ContainerAccess>();
            if (!await access.CanControlAsync(ctx.User,
                cm.Groups["node"].Value, cm.Groups["id"].Value, ctx.RequestAborted))
            {
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsJsonAsync(new { error = "Your account may not control this container." });
                return;
            }
            await next(); return;
        }
        // 3) project update/deploy routes are passed on to their controllers,
        //    which check the operator's scope themselves. Deploy is reachable
        //    with a read, project update with a POST.
        var pm = operatorControllerChecked.Match(route);
        if (pm.Success && (pm.Groups["kind"].Value.Equals("deploy", StringComparison.OrdinalIgnoreCase)
                ? isRead
                : HttpMethods.IsPost(ctx.Request.Method)))
        {
            await next(); return;
        }
    }

    // Operators reach this point when no operator rule matched. From here on they are held to
    // viewer permissions.
    if (role != "admin")
    {
        // Anything but a read of a viewer route is refused, except changing one's own password.
        bool viewerSafeWrite = ctx.Request.Path.StartsWithSegments("/api/auth/password");
        // viewerReads is tested against the full path, so a trailing segment after a listed route
        // is refused.
        if ((!isRead || !viewerReads.IsMatch(ctx.Request.Path.Value ?? "")) && !viewerSafeWrite)
        {
            ctx.Response.StatusCode = 403;
            await ctx.Response.WriteAsJsonAsync(new { error = "Your account is read-only." });
            return;
        }
    }

    // User management is for administrators only.
    if (ctx.Request.Path.StartsWithSegments("/api/users") && role != "admin")
    {
        ctx.Response.StatusCode = 403;
        await ctx.Response.WriteAsJsonAsync(new { error = "Only administrators can manage users." });
        return;
    }
    await next();
});

// Feature gate. Authentication already ran above. Requests that the license
// check refuses are answered with 402 -- see LicenseGate.cs.
app.Use(async (ctx, next) =>
{
    // Runs after the role gate, so only signed-in requests are license-checked. The open auth
    // endpoints still pass unchecked when signed out.
    if (ctx.Request.Path.StartsWithSegments("/api") &&
        (ctx.User.Identity?.IsAuthenticated ?? false))
    {
        var license = ctx.RequestServices.GetRequiredService<LicenseService>();
        var denial = await LicenseGate.CheckAsync(ctx.Request, license, ctx.RequestAborted);
        if (denial is not null)
        {
            ctx.Response.StatusCode = 402;
            await ctx.Response.WriteAsJsonAsync(new { error = denial, reason = "license" });
            return;
        }
    }
    await next();
});

app.MapControllers();
// Unmatched API paths get a JSON 404 here. Without this, MapFallbackToFile would answer them with
// index.html.
app.Map("/api/{**rest}", () => Results.NotFound(new { error = "Not found." }));
app.MapFallbackToFile("index.html", staticOptions);
// Cancellation during shutdown ends the process normally instead of surfacing as an unhandled
// error.
try { app.Run(); }
catch (OperationCanceledException) { }

static void OpenBrowser(string url)
{
    try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
    catch { }
}

static bool Reachable(string url)
{
    try
    {
        var uri = new Uri(url);
        using var client = new TcpClient();
        // The 700 ms limit keeps the probe short when nothing listens. The Connected check rules
        // out a connect that finished without establishing the socket.
        return client.ConnectAsync(uri.Host, uri.Port).Wait(TimeSpan.FromMilliseconds(700)) && client.Connected;
    }
    catch { return false; }
}
