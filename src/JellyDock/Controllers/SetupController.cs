/*
 * Provides the panel's HTTP endpoints for first-run setup, shared bind-mount folders and per-node
 * snapshots. Each controller resolves a node by its route name through NodeStore where needed,
 * calls one service and converts the outcome into an HTTP status. Services report problems either
 * as a returned error string (setup start, snapshot schedule) or as exceptions. Most mutating
 * endpoints answer with a freshly read list or schedule, so the panel can redraw without a second
 * request. Setup creation runs as a background job whose state the status endpoint reads back.
 */
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;

namespace JellyDock.Controllers;

/// <summary>Första uppstartens guidade skapande av den första Jellyfin-noden.</summary>
[ApiController]
[Route("api/setup")]
public class SetupController : ControllerBase
{
    private readonly SetupService _setup;
    private readonly LicenseService _license;
    private readonly ILogger<SetupController> _log;

    public SetupController(SetupService setup, LicenseService license, ILogger<SetupController> log)
    {
        _setup = setup;
        _license = license;
        _log = log;
    }

    /// <summary>
    /// Läget för guiden: kontrollerna av de nödvändiga delarna, det pågående jobbet
    /// och inställningarna.
    /// </summary>
    [HttpGet("status")]
    public async Task<IActionResult> Status()
    {
        // Any failure while gathering checks, job or settings turns the whole response into a 500
        // with the exception message, so the panel never gets a partial status.
        try
        {
            return Ok(new
            {
                checks = await _setup.GetChecksAsync(),
                job = _setup.GetJob(),
                settings = _setup.GetSettings()
            });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Setup status failed");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>Startar skapandet som ett bakgrundsjobb — returnerar 202 med jobbet.</summary>
    [HttpPost("create")]
    public async Task<IActionResult> Create([FromBody] SetupRequest req, CancellationToken ct)
    {
        // Licensverket får avgöra skapandet innan något jobb startar.
        var overLimit = await _license.CheckVCpusAsync(req.CpuCount, ct);
        // A non-null result is the license message. It is returned as 402 with entitlement set to
        // "license", and Start is never reached, so no job begins.
        if (overLimit is not null)
            return StatusCode(StatusCodes.Status402PaymentRequired, new { error = overLimit, entitlement = "license" });

        // Start reports problems as a returned string, not an exception. Null means the job was
        // started, and the 202 carries the job as read right after starting. The cancellation
        // token is not passed to Start.
        var error = _setup.Start(req);
        return error is not null ? BadRequest(new { error }) : Accepted(_setup.GetJob());
    }
}

/// <summary>Body med sökvägen till en delad mapp.</summary>
public record SharedFolderRequest(string Path);

/// <summary>Bindmounts som delas till samtliga noder (avsnittet Delade mappar i installationspanelen).</summary>
[ApiController]
[Route("api/shares")]
public class SharedFoldersController : ControllerBase
{
    private readonly BindMountService _binds;
    private readonly NodeStore _nodes;
    private readonly ILogger<SharedFoldersController> _log;

    public SharedFoldersController(BindMountService binds, NodeStore nodes, ILogger<SharedFoldersController> log)
    {
        _binds = binds;
        _nodes = nodes;
        _log = log;
    }

    /// <summary>De delade mapparna.</summary>
    [HttpGet]
    public IActionResult List() => Ok(_binds.List());

    /// <summary>Tar bort den delade mappen från noden.</summary>
    [HttpPost("{node}/remove")]
    public async Task<IActionResult> Remove(string node, [FromBody] SharedFolderRequest body, CancellationToken ct)
    {
        // The route segment is a node name. An unknown name gives 404 before any bind mount is
        // touched.
        var target = _nodes.Find(node);
        if (target is null)
            return NotFound(new { error = $"Node '{node}' not found." });

        try
        {
            await _binds.RemoveAsync(target, body.Path, ct);
            return Ok(_binds.List()); // det uppdaterade läget, så att panelen kan uppdatera
        }
        catch (InvalidOperationException ex)
        {
            // InvalidOperationException has to be caught before the general Exception clause. It
            // becomes a 409 without logging, while every other failure is logged and returned as
            // 502.
            return Conflict(new { error = ex.Message });
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Removing the shared folder failed");
            return StatusCode(502, new { error = ex.Message });
        }
    }
}

/// <summary>Body för att ta en ögonblicksbild av den valda noden.</summary>
public record CreateSnapshotRequest(string Name);

/// <summary>Body för att ställa in den valda nodens automatiska ögonblicksbilder.</summary>
public record ScheduleRequest(bool Enabled, string Time, int Keep);

/// <summary>Ögonblicksbilder — lista, ta, återställ, radera och schema — per nod.</summary>
[ApiController]
[Route("api/nodes/{name}/snapshots")]
public partial class SnapshotsController : ControllerBase
{
    private readonly NodeStore _nodes;
    private readonly HyperVService _hyperV;
    private readonly SnapshotService _snapshots;
    private readonly ILogger<SnapshotsController> _log;

    public SnapshotsController(
        NodeStore nodes, HyperVService hyperV, SnapshotService snapshots, ILogger<SnapshotsController> log)
    {
        _nodes = nodes;
        _hyperV = hyperV;
        _snapshots = snapshots;
        _log = log;
    }

    /// <summary>
    /// Accepts only the hyphenated 8-4-4-4-12 hex form in any letter case, for example
    /// 0f3a9c12-4b5d-6e7f-8a9b-0c1d2e3f4a5b. Braced or unhyphenated forms fail, so Restore and
    /// Delete reject them with 400 before the snapshot service is called.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}$")]
    private static partial System.Text.RegularExpressions.Regex GuidPattern();

    /// <summary>Den valda nodens ögonblicksbilder med metadata — plus schemat.</summary>
    [HttpGet]
    public async Task<IActionResult> List(string name)
    {
        var node = _nodes.Find(name);
        if (node is null)
            return NotFound(new { error = $"Unknown node '{name}'." });

        try
        {
            // Snapshots are read by the node's stored name rather than the raw route value. The
            // response also carries the node's schedule and SnapshotService.KeepMax alongside the
            // list.
            var snapshots = await _hyperV.GetSnapshotsAsync(node.Name);
            return Ok(new
            {
                snapshots,
                schedule = _snapshots.GetSchedule(node.Name),
                keepMax = SnapshotService.KeepMax
            });
        }
        catch (Exception ex)
        {
            return Fail(ex, "Reading the snapshots failed");
        }
    }

    /// <summary>Tar en manuell ögonblicksbild av den valda noden.</summary>
    [HttpPost]
    public async Task<IActionResult> Create(string name, [FromBody] CreateSnapshotRequest body, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null)
            return NotFound(new { error = $"Unknown node '{name}'." });

        try
        {
            // body?.Name lets a missing body through with a null name, and scheduled: false marks
            // this as a manual snapshot. The list is read again afterwards so the reply includes
            // the new entry.
            await _snapshots.CreateAsync(node.Name, body?.Name, scheduled: false, ct);
            var snapshots = await _hyperV.GetSnapshotsAsync(node.Name);
            return Ok(new { snapshots });
        }
        catch (Exception ex)
        {
            return Fail(ex, "Creating the snapshot failed");
        }
    }

    /// <summary>Återställer den valda noden till den här ögonblicksbilden.</summary>
    [HttpPost("{id}/restore")]
    public async Task<IActionResult> Restore(string name, string id, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null)
            return NotFound(new { error = $"Unknown node '{name}'." });
        if (!GuidPattern().IsMatch(id))
            return BadRequest(new { error = "Not a snapshot id." });

        try
        {
            await _snapshots.RestoreAsync(node.Name, id, ct);
            // Restores are logged at warning level with the caller's identity name, which is null
            // when there is no authenticated identity.
            _log.LogWarning("Node {Node} restored to snapshot {Id} by {User}", node.Name, id, User.Identity?.Name);
            var snapshots = await _hyperV.GetSnapshotsAsync(node.Name);
            return Ok(new { snapshots });
        }
        catch (Exception ex)
        {
            return Fail(ex, "Restoring the snapshot failed");
        }
    }

    /// <summary>Raderar en ögonblicksbild av den valda noden.</summary>
    [HttpDelete("{id}")]
    public async Task<IActionResult> Delete(string name, string id, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null)
            return NotFound(new { error = $"Unknown node '{name}'." });
        if (!GuidPattern().IsMatch(id))
            return BadRequest(new { error = "Not a snapshot id." });

        try
        {
            await _snapshots.DeleteAsync(node.Name, id, ct);
            var snapshots = await _hyperV.GetSnapshotsAsync(node.Name);
            return Ok(new { snapshots });
        }
        catch (Exception ex)
        {
            return Fail(ex, "Deleting the snapshot failed");
        }
    }

    /// <summary>
    /// Slår den valda nodens automatiska ögonblicksbilder till eller från, ställer tiden och
    /// hur många som behålls.
    /// </summary>
    [HttpPut("schedule")]
    public IActionResult SetSchedule(string name, [FromBody] ScheduleRequest body)
    {
        var node = _nodes.Find(name);
        if (node is null)
            return NotFound(new { error = $"Unknown node '{name}'." });

        // The service returns an error string or null instead of throwing. On null, the schedule
        // is read back, so the reply shows what was stored.
        var error = _snapshots.SetSchedule(node.Name, body.Enabled, body.Time, body.Keep);
        return error is not null ? BadRequest(new { error }) : Ok(_snapshots.GetSchedule(node.Name));
    }

    /// <summary>
    /// Used by every snapshot endpoint except SetSchedule. It logs the exception with the given
    /// message and returns 500 carrying the exception text.
    /// </summary>
    private IActionResult Fail(Exception ex, string what)
    {
        _log.LogError(ex, what);
        return StatusCode(StatusCodes.Status500InternalServerError, new { error = ex.Message });
    }
}
