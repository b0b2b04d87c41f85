/*
 * Serves the forwarded-port table and the forward settings over HTTP. List filters rows per
 * caller, and both settings endpoints answer through View, which merges the stored settings with
 * the forward service's NAT problem state.
 */
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;

namespace JellyDock.Controllers;

// Forwarded-port table from PortForwardService.
// Read: operators only see forwards on their own nodes.
// Settings: visitor-address mode and port lists.
[ApiController]
[Route("api/forwards")]
public class ForwardsController : ControllerBase
{
    private readonly PortForwardService _forwards;
    private readonly ForwardSettingsStore _settings;
    private readonly ContainerAccess _access;

    public ForwardsController(PortForwardService forwards,
                              ForwardSettingsStore settings,
                              ContainerAccess access)
    {
        _forwards = forwards;
        _settings = settings;
        _access = access;
    }

    // GET /api/forwards — table rows.
    [HttpGet]
    public IActionResult List()
        => Ok(_forwards.Snapshot()
                .Where(f => !_access.IsOperator(User) || _access.HasNode(User, f.Node)));

    // GET /api/forwards/settings
    private object View()
    {
        var s = _settings.Get();
        // The settings and NatProblem are read at call time, so each response shows the current
        // values.
        return new
        {
            keepVisitorAddress = s.KeepVisitorAddress,
            onlyPorts = s.OnlyPorts,
            natPorts = s.NatPorts,
            natProblem = _forwards.NatProblem
        };
    }

    [HttpGet("settings")]
    public IActionResult GetSettings() => Ok(View());

    // PUT /api/forwards/settings { keepVisitorAddress }
    [HttpPut("settings")]
    public IActionResult SaveSettings([FromBody] ForwardSettingsRequest body)
    {
        // The record copy changes only KeepVisitorAddress; OnlyPorts and NatPorts keep their
        // stored values.
        _settings.Update(s => s with { KeepVisitorAddress = body.KeepVisitorAddress });
        return Ok(View());
    }
}

public record ForwardSettingsRequest(bool KeepVisitorAddress);
