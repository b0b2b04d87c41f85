/*
 * Reports facts about the running panel process: its version, whether it runs as a Windows
 * service, whether it has administrator rights, its executable path and how a service named
 * JellyDock is installed. The service data comes from a PowerShell CIM query whose JSON output is
 * deserialized into ServiceInfo.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace JellyDock.Controllers;

/// <summary>
/// Fakta om panelns egen process: om den redan körs som Windows-tjänst, om den har
/// administratörsrättigheter, hur tjänsten är installerad och vilken version den är.
/// </summary>
[ApiController]
[Route("api/system")]
[SupportedOSPlatform("windows")]
public class SystemController : ControllerBase
{
    private readonly ILogger<SystemController> _log;

    private const string ServiceName = "JellyDock";

    public SystemController(ILogger<SystemController> log) => _log = log;

    private static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Checks whether the current process identity is in the built-in Administrators role.
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    private static async Task<ServiceInfo> QueryAsync()
    {
        // When no such service exists, the query yields {"installed":false}, so StartMode and
        // State deserialize as null. The lowercase JSON keys are why the serializer options are
        // case-insensitive.
        var json = await PowerShellRunner.RunAsync(
            "$s = Get-CimInstance Win32_Service -Filter \"Name='JellyDock'\" -ErrorAction SilentlyContinue\n" +
            "$r = if ($s) { @{ installed = $true; startMode = [string]$s.StartMode; state = [string]$s.State } } " +
            "else { @{ installed = $false } }\n" +
            "$r | ConvertTo-Json -Compress");
        return JsonSerializer.Deserialize<ServiceInfo>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    [HttpGet]
    public async Task<IActionResult> Get()
    {
        // Any failure, including the PowerShell query or the deserialization, is logged and yields
        // a 500 with the exception message.
        try
        {
            var asService = WindowsServiceHelpers.IsWindowsService();
            var elevated = IsElevated();
            return Ok(new
            {
                version = AppInfo.Version,
                asService,
                elevated,
                service = await QueryAsync(),
                binaryPath = Environment.ProcessPath
            });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Reading the service state failed");
            return StatusCode(500, new { error = ex.Message });
        }
    }
}

/// <summary>Installationens egen Windows-tjänst, i den form panelen behöver.</summary>
public record ServiceInfo(bool Installed, string? StartMode, string? State);
