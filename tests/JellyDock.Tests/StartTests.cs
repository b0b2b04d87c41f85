using System.Diagnostics;
using System.Text.Json;

namespace JellyDock.Tests;

[Collection("service")]
public class StartTests
{
    // The service as the README's start command runs it: its own process, listening on localhost:5757.
    [Fact]
    public async Task StartsAndAnswersOnPort5757()
    {
        // Its own data folder, so the new process shares no state or logs with the fixture.
        var data = Directory.CreateTempSubdirectory("jellydock-start-").FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { typeof(JellyDock.AppInfo).Assembly.Location, "--no-browser" }) start.ArgumentList.Add(a);
        start.Environment["JellyDock__VmPath"] = data;
        start.Environment["JELLYDOCK_HYPERV_STATE"] = Path.Combine(data, "hyperv.json");
        // A broken settings file of the installer does not keep the service from starting.
        var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JellyDock", "settings.json");
        // The broken file is written only if the folder is absent. An existing installation's
        // settings are never touched, and only a folder made here is deleted.
        var ownSettings = !Directory.Exists(Path.GetDirectoryName(settings));
        if (ownSettings)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settings)!);
            File.WriteAllText(settings, "{ \"JellyDock\": {");
        }
        using var process = Process.Start(start)!;
        try
        {
            using var http = new HttpClient();
            string? body = null;
            // Up to 60 tries, 500 ms apart (about 30 s), while the port refuses connections.
            for (var i = 0; i < 60 && body is null; i++)
            {
                try { body = await http.GetStringAsync("http://localhost:5757/api/auth/me"); }
                catch (HttpRequestException) { await Task.Delay(500); }
            }
            Assert.NotNull(body);
            var me = JsonDocument.Parse(body).RootElement;
            Assert.False(me.GetProperty("authenticated").GetBoolean());
            // The data folder is fresh, so no administrator exists yet.
            Assert.True(me.GetProperty("setupNeeded").GetBoolean());
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "logs"), "jellydock-*.log"));
        }
        finally
        {
            // A stop as the service manager does it, so the service cleans up after itself.
            Process.Start("kill", ["-TERM", process.Id.ToString()])!.WaitForExit();
            // After 20 s it is killed with its children, so no process is left holding port 5757.
            if (!process.WaitForExit(20000)) process.Kill(entireProcessTree: true);
            Directory.Delete(data, true);
            if (ownSettings) Directory.Delete(Path.GetDirectoryName(settings)!, true);
        }
    }
}
