/*
 * CRUD endpoints for outbound webhook definitions, plus a test send and a recent-deliveries list
 * served by the delivery service. Create and Update both run Validate, build the record through
 * FromInput, save it, and answer through ToDto. Because of that, every response swaps the secret
 * for a HasSecret flag. Create assigns a fresh id and Update keeps the existing one.
 */
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;

namespace JellyDock.Controllers;

public record WebhookDto(string Id, string Name, string Url, string Format, bool HasSecret, bool Enabled, bool IgnoreExpected, List<string> Events, List<string> Nodes, List<string> Containers);
/// <summary>
/// Secret is nullable: on create, a null secret is stored as an empty string, which ToDto reports
/// as HasSecret false.
/// </summary>
public record WebhookInput(string Name, string Url, string Format, string? Secret, bool Enabled, bool IgnoreExpected, List<string> Events, List<string> Nodes, List<string> Containers);

// Outbound webhooks: definitions in WebhookStore, deliveries by WebhookService.
// The secret is write-only: reads only say whether one is set.
[ApiController]
[Route("api/webhooks")]
public class WebhooksController : ControllerBase
{
    private readonly WebhookStore _store;
    private readonly WebhookService _webhooks;
    private readonly NodeStore _nodes;

    public WebhooksController(WebhookStore store, WebhookService webhooks, NodeStore nodes)
    {
        _store = store;
        _webhooks = webhooks;
        _nodes = nodes;
    }

    // GET /api/webhooks
    [HttpGet]
    public IActionResult List() => Ok(_store.All().Select(ToDto));

    // POST /api/webhooks
    [HttpPost]
    public IActionResult Create([FromBody] WebhookInput body)
    {
        var error = Validate(body);
        if (error is not null) return BadRequest(new { error });

        // The "N" format gives 32 hex digits with no hyphens.
        var hook = FromInput(Guid.NewGuid().ToString("N"), body, body.Secret ?? "");
        _store.Save(hook);
        return Ok(ToDto(hook));
    }

    // PUT /api/webhooks/{id} — an empty secret keeps the one already set.
    [HttpPut("{id}")]
    public IActionResult Update(string id, [FromBody] WebhookInput body)
    {
        // Existence is checked before validation, so an unknown id returns 404 even when the body
        // is invalid.
        var old = _store.Get(id);
        if (old is null) return UnknownWebhook(id);
        var error = Validate(body);
        if (error is not null) return BadRequest(new { error });

        // Because an empty value falls back to the old secret, a secret that is already set cannot
        // be cleared through this endpoint.
        var hook = FromInput(id, body, string.IsNullOrEmpty(body.Secret) ? old.Secret : body.Secret);
        _store.Save(hook);
        return Ok(ToDto(hook));
    }

    // DELETE /api/webhooks/{id}
    [HttpDelete("{id}")]
    public IActionResult Delete(string id) => _store.Delete(id) ? NoContent() : UnknownWebhook(id);

    // POST /api/webhooks/{id}/test — sends a sample event and returns the delivery.
    [HttpPost("{id}/test")]
    public async Task<IActionResult> Test(string id)
    {
        var hook = _store.Get(id);
        if (hook is null) return UnknownWebhook(id);
        return Ok(await _webhooks.TestAsync(hook));
    }

    // GET /api/webhooks/deliveries — newest first.
    [HttpGet("deliveries")]
    public IActionResult Deliveries() => Ok(_webhooks.Recent());

    private string? Validate(WebhookInput body)
    {
        if (string.IsNullOrWhiteSpace(body.Name))
            return "Enter a name.";
        // The URL is trimmed before parsing, matching the trimmed value FromInput stores.
        if (!Uri.TryCreate(body.Url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return "The URL must be a full http:// or https:// address.";
        if (!WebhookEvents.Formats.Contains(body.Format))
            return "Format must be one of: " + string.Join(", ", WebhookEvents.Formats) + ".";
        if (body.Events.Count == 0)
            return "Choose at least one event.";
        var unknownEvent = body.Events.FirstOrDefault(e => !WebhookEvents.All.Contains(e));
        if (unknownEvent is not null)
            return $"Unknown event '{unknownEvent}'. Events are: " + string.Join(", ", WebhookEvents.All) + ".";
        // Each node name must resolve in NodeStore, and an empty list passes. Container names are
        // not checked.
        var unknownNode = body.Nodes.FirstOrDefault(n => _nodes.Find(n) is null);
        if (unknownNode is not null)
            return $"Unknown node '{unknownNode}'.";
        return null;
    }

    /// <summary>
    /// Only Events is de-duplicated; Nodes and Containers are stored as sent.
    /// </summary>
    private static Webhook FromInput(string id, WebhookInput body, string secret) =>
        new(id, body.Name.Trim(), body.Url.Trim(), body.Format, secret, body.Enabled, body.IgnoreExpected,
            body.Events.Distinct().ToList(), body.Nodes, body.Containers);

    private static WebhookDto ToDto(Webhook w) =>
        new(w.Id, w.Name, w.Url, w.Format, !string.IsNullOrEmpty(w.Secret), w.Enabled, w.IgnoreExpected,
            w.Events, w.Nodes, w.Containers);

    /// <summary>
    /// Uses the same { error } body shape as the validation responses.
    /// </summary>
    private NotFoundObjectResult UnknownWebhook(string id) => NotFound(new { error = $"Unknown webhook '{id}'." });
}
