/*
 * Exposes a node's TLS protection over HTTP: reading its state, switching it on and renewing its
 * certificates. Each action first resolves the route name through NodeStore and answers 404 for an
 * unknown node. The work is done by SecureNodeService. TlsStore supplies the certificate directory
 * and the client certificate expiry, and it reads the server certificate from the node. Specific
 * exception types from the service are turned into 409 or 502 responses.
 */
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace JellyDock.Controllers;

/// <summary>TLS-skyddet för en node: läs läget, aktivera det och förnya certifikaten.</summary>
[ApiController]
[Route("api/nodes/{name}/security")]
public class SecurityController : ControllerBase
{
    private readonly NodeStore _nodes;
    private readonly SecureNodeService _secure;
    private readonly TlsStore _tls;
    private readonly ILogger<SecurityController> _log;

    public SecurityController(
        NodeStore nodes, SecureNodeService secure, TlsStore tls,
        IOptions<JellyDockOptions> options, ILogger<SecurityController> log)
    {
        _nodes = nodes;
        _secure = secure;
        _tls = tls;
        _log = log;
    }

    /// <summary>
    /// Hämtar nodens skyddsläge. Klient-certifikatets utgång läses från
    /// (<see cref="TlsStore.ClientNotAfter"/>) — servercertifikatets läses från noden själv.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Status(string name, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null)
            return NotFound(new { error = $"Node '{name}' not found." });

        // The server certificate's expiry is read over the network from the node's TLS port only
        // when the node is secured. An unsecured node gets null here and for the client expiry, so
        // no connection is attempted.
        var serverNotAfter = node.Secured
            ? await _tls.ReadServerExpiryAsync(node.Ip, DockerClientFactory.TlsPort, ct)
            : null;

        // The hint is a ready-to-paste docker CLI command. It verifies TLS with ca.pem, client.pem
        // and client-key.pem from the TLS directory against the node's IP and TLS port, so the
        // setup can be tested by hand.
        return Ok(new
        {
            serverNotAfter,
            clientNotAfter = node.Secured ? (DateTime?)_tls.ClientNotAfter : null,
            secured = node.Secured,
            plainClosed = node.PlainClosed,
            inProgress = _secure.IsBusy,
            tlsDir = _tls.Dir,
            hint = $"docker --tlsverify --tlscacert \"{Path.Combine(_tls.Dir, "ca.pem")}\" --tlscert \"{Path.Combine(_tls.Dir, "client.pem")}\" --tlskey \"{Path.Combine(_tls.Dir, "client-key.pem")}\" -H tcp://{node.Ip}:{DockerClientFactory.TlsPort} ps"
        });
    }

    /// <summary>Förnyar nodens certifikat.</summary>
    [HttpPost("renew")]
    public async Task<IActionResult> Renew(string name, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null)
            return NotFound(new { error = $"Node '{name}' not found." });

        try
        {
            var steps = await _secure.RenewAsync(node, ct);
            return Ok(new { steps });
        }
        catch (InvalidOperationException ex)
        {
            _log.LogError(ex, "Renewing the certificate of node {Node} failed", node.Name);
            // An InvalidOperationException from the renewal becomes 409 with its message. Other
            // exception types are not caught here.
            return Conflict(new { error = ex.Message });
        }
    }

    /// <summary>Aktiverar TLS-skyddet; med closePlain stängs nodens okrypterade port.</summary>
    [HttpPost]
    public async Task<IActionResult> Secure(string name, [FromQuery] bool closePlain = true, CancellationToken ct = default)
    {
        var node = _nodes.Find(name);
        if (node is null)
            return NotFound(new { error = $"Node '{name}' not found." });

        try
        {
            // closePlain comes from the query string and defaults to true, so a bare POST also
            // closes the unencrypted port.
            var steps = await _secure.SecureAsync(node, closePlain, ct);
            return Ok(new { steps });
        }
        catch (SecureFailedException ex)
        {
            _log.LogError(ex, "Securing node {Node} failed", node.Name);
            // Stegen som hann köras returneras, så att panelen kan visa exakt var det stannade.
            return StatusCode(StatusCodes.Status502BadGateway, new { error = ex.Message, steps = ex.Steps });
        }
        catch (InvalidOperationException ex)
        {
            // Catch clauses are tried in order, so SecureFailedException is matched before this
            // one. This path returns 409 without logging.
            return Conflict(new { error = ex.Message });
        }
    }
}
