/*
 * Exposes the license state and the activate, refresh and deactivate actions, each delegating to
 * LicenseService. The service reports failure as an error string, with null meaning success, and
 * each action maps that to its own response.
 */
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;

namespace JellyDock.Controllers;

// License view for the License tab.
[ApiController]
[Route("api/license")]
public class LicenseController : ControllerBase
{
    private readonly LicenseService _license;
    private readonly VCpuEnforcer _vcpus;
    private readonly ILogger<LicenseController> _log;

    public LicenseController(LicenseService license, VCpuEnforcer vcpus, ILogger<LicenseController> log)
    {
        _license = license;
        _vcpus = vcpus;
        _log = log;
    }

    // GET /api/license — license view plus vCPU alerts.
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        var view = await _license.ViewAsync(ct);
        // The vCPU alerts are added to a copy of the view only here; the other endpoints return
        // the view without them.
        return Ok(view with { VCpuAlerts = _vcpus.Alerts });
    }

    // POST /api/license/activate { key } — exchange a key for a license, then re-check.
    [HttpPost("activate")]
    public async Task<IActionResult> Activate([FromBody] ActivateRequest body, CancellationToken ct)
    {
        // A missing key is passed on as an empty string.
        var error = await _license.ActivateAsync(body.Key ?? "", ct);
        if (error != null)
        {
            _log.LogWarning("License activation failed: {Error}", error);
            return BadRequest(new { error });
        }

        return Ok(await _license.ViewAsync(ct));
    }

    // POST /api/license/refresh
    [HttpPost("refresh")]
    public async Task<IActionResult> Refresh(CancellationToken ct)
    {
        var error = await _license.RefreshAsync(ct);
        // The view is read even when the refresh failed, so a 502 still carries the current
        // license with the error.
        var view = await _license.ViewAsync(ct);
        return error == null ? Ok(view) : StatusCode(502, new { error, license = view });
    }

    // POST /api/license/deactivate
    [HttpPost("deactivate")]
    public async Task<IActionResult> Deactivate(CancellationToken ct)
    {
        var error = await _license.DeactivateAsync(ct);
        // Deactivation always answers 200; a non-null error in the body is the only sign of
        // failure.
        return Ok(new { error, license = await _license.ViewAsync(ct) });
    }
}

public record ActivateRequest(string Key);
