using System.Net.Http.Json;
using System.Text.Json;
using JellyDock;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>
/// Outbound webhook definition for container lifecycle events.
/// </summary>
public record Webhook(string Id, string Name, string Url,
    string Format,           // discord | slack | generic
    string Secret,           // optional signing key
    bool Enabled,
    bool IgnoreExpected,     // skip triggered restarts / controlled moves
    List<string> Events,     // matchers: "die", "crashed", "oom-kill", "health_status: unhealthy", ... or "*"
    List<string> Nodes,      // empty = all nodes
    List<string> Containers);

/// <summary>A container event as emitted from a node.</summary>
public record WebhookEvent(string Type,          // die | oom-kill | health_status
    DateTime Time, string Node, string NodeIp, string ContainerId, string ContainerName,
    string? Image, string? Reason, long? ExitCode, bool? OomKilled, bool Expected, string? Log);

public record Delivery(DateTime Time, string WebhookId, string WebhookName, string Event,
    string Subject, bool Ok, int? Status, string? Error);

/// <summary>Webhook definitions, persisted to webhooks.json in the VM path.</summary>
public class WebhookStore(IOptions<JellyDockOptions> options)
{
    private readonly object _lock = new();
    private List<Webhook>? _items;

    private string FilePath => Path.Combine(options.Value.VmPath, "webhooks.json");

    /// <summary>
    /// Callers must hold _lock. The file is read at most once per instance; later edits to
    /// webhooks.json on disk are not seen.
    /// </summary>
    private List<Webhook> Load()
    {
        if (_items != null) return _items;
        try
        {
            if (File.Exists(FilePath))
                return _items = JsonSerializer.Deserialize<List<Webhook>>(File.ReadAllText(FilePath)) ?? [];
        }
        catch { /* corrupt file — start fresh */ }
        // A missing or unreadable file yields an empty list, which the next Save writes over the
        // file.
        return _items = [];
    }

    /// <summary>
    /// Returns a copy so callers can enumerate while Save or Delete changes the cached list.
    /// </summary>
    public IReadOnlyList<Webhook> All() { lock (_lock) return Load().ToList(); }
    public Webhook? Get(string id) { lock (_lock) return Load().FirstOrDefault(w => w.Id == id); }

    public void Save(Webhook webhook)
    {
        lock (_lock)
        {
            var list = Load();
            var i = list.FindIndex(w => w.Id == webhook.Id);
            // Upsert by Id: a match is replaced in place, keeping its position.
            if (i >= 0) list[i] = webhook; else list.Add(webhook);
            // The cache is already changed, so if this write throws, memory and file disagree
            // until a later Persist succeeds.
            Persist(list);
        }
    }

    public bool Delete(string id)
    {
        lock (_lock)
        {
            var list = Load();
            // No match leaves the file untouched.
            if (list.RemoveAll(w => w.Id == id) == 0) return false;
            Persist(list);
            return true;
        }
    }

    private void Persist(List<Webhook> list)
    {
        Directory.CreateDirectory(options.Value.VmPath);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
    }
}
