using Microsoft.Extensions.Options;
#pragma warning disable CA1416 // The PowerShell step runs on Windows only.

namespace JellyDock.Services;

/// <summary>Removes what earlier versions left behind: the visitor-access files, the desktop clients' folder, the
/// firewall rule and autostart entry of the earlier interface, and the jellydock-users group. All of it is idle if it
/// ran again, and an update is not allowed to fail on it, so a step that fails is only logged.</summary>
public class LegacyCleanup(IOptions<JellyDockOptions> options, ILogger<LegacyCleanup> log) : IHostedService
{
    public async Task StartAsync(CancellationToken ct)
    {
        try
        {
            var dataDir = options.Value.VmPath;
            var webAccess = Path.Combine(dataDir, "web-access.json");
            if (File.Exists(webAccess)) File.Delete(webAccess);
            var installers = Path.Combine(dataDir, "desktop");
            if (Directory.Exists(installers)) Directory.Delete(installers, true);
        }
        catch (Exception ex)
        {
            log.LogWarning("Cleaning up settings of earlier versions failed: {Message}", ex.Message);
        }
        try
        {
            if (!OperatingSystem.IsWindows()) return;
            await PowerShellRunner.RunAsync(
                "Remove-NetFirewallRule -DisplayName 'JellyDock web interface' -ErrorAction SilentlyContinue\n" +
                "$run = 'HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run'\n" +
                "$v = (Get-ItemProperty -Path $run -Name JellyDock -ErrorAction SilentlyContinue).JellyDock\n" +
                "if ($v -and $v -like '*JellyDockDesktop.exe*') { Remove-ItemProperty -Path $run -Name JellyDock -ErrorAction SilentlyContinue }\n" +
                "if (Get-LocalGroup -Name 'jellydock-users' -ErrorAction SilentlyContinue) { Remove-LocalGroup -Name 'jellydock-users' -ErrorAction SilentlyContinue }",
                TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
            log.LogWarning("Cleaning up settings of earlier versions failed: {Message}", ex.Message);
        }
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;
}
