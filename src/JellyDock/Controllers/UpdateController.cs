/*
 * Exposes UpdateService over HTTP: successful actions return its Status() snapshot, a throttled
 * check becomes 429 and a refused install becomes 409.
 */
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;

namespace JellyDock.Controllers;

// why: report update status, check for updates and start an update
// where: GET/POST /api/update
[ApiController]
[Route("api/update")]
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class UpdateController : ControllerBase
{
    private readonly UpdateService _updates;
    private readonly ILogger<UpdateController> _log;
    public UpdateController(UpdateService updates, ILogger<UpdateController> log) { _updates = updates; _log = log; }

    [HttpGet]
    public IActionResult Get() => Ok(_updates.Status());

    [HttpPost("check")]
    public async Task<IActionResult> Check(CancellationToken ct)
    {
        var wait = await _updates.CheckNowAsync(ct);
        // A positive wait means the check was refused; e.g. 30 gives 429 with retryAfter 30, while
        // zero or less falls through to the status.
        if (wait > 0) return StatusCode(429, new { message = $"Please wait {wait} seconds before checking again.", retryAfter = wait });
        return Ok(_updates.Status());
    }

    [HttpPost("install")]
    public IActionResult Install()
    {
        var error = _updates.StartInstall();
        // StartInstall signals refusal by returning an error string; null means the install began,
        // so 202 follows.
        if (error != null) return Conflict(new { error });
        _log.LogInformation("Update started by {User}", User.Identity?.Name);
        return Accepted(_updates.Status());
    }
}
