using Microsoft.Extensions.Options;
using System.Text.Json;

namespace JellyDock.Services;

/// <summary>Fleet = the VM (JellyDockOptions: VmName/GuestIp) PLUS linked
/// remote Nodes from the persisted nodes.json.</summary>
public record Node(string Name, string Ip, bool Secured = false, bool PlainClosed = false);

/// <summary>nodes.json store under the data dir; without a saved file the VM is the only node.</summary>
public class NodeStore
{
    private readonly JellyDockOptions _opt;
    private readonly object _lock = new();
    private readonly Node _legacy; // the VM from JellyDockOptions: VmName/GuestIp
    private List<Node>? _nodes;

    public NodeStore(IOptions<JellyDockOptions> options)
    {
        _opt = options.Value;
        _legacy = new Node(options.Value.VmName, options.Value.GuestIp);
    }

    private string FilePath => Path.Combine(_opt.VmPath, "nodes.json");

    /// <summary>Not locked itself: _nodes is shared across concurrent requests,
    /// so Load is always called under the caller's lock.</summary>
    private List<Node> Load()
    {
        // Cached for the store's lifetime, so later edits to nodes.json on disk are never re-read.
        if (_nodes != null) return _nodes;
        try
        {
            // A file holding JSON null gives an empty fleet without the VM.
            if (File.Exists(FilePath))
                return _nodes = JsonSerializer.Deserialize<List<Node>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        // A missing or unreadable file yields the VM alone, which is written to disk only on the
        // first Remove or Upsert.
        return _nodes = new() { _legacy };
    }

    /// <summary>
    /// Copied so callers never see later changes.
    /// </summary>
    public IReadOnlyList<Node> All() { lock (_lock) { return Load().ToList(); } }
    public Node? Find(string name) { lock (_lock) { return Load().FirstOrDefault(n => n.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); } }

    public bool Remove(string name) { lock (_lock)
    {
        var nodes = Load(); var n = nodes.RemoveAll(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (n == 0) return false;
        Directory.CreateDirectory(_opt.VmPath); File.WriteAllText(FilePath, JsonSerializer.Serialize(nodes)); return true; } }

    public void Upsert(Node node) { lock (_lock)
    {
        // Names match case-insensitively, and the replaced node moves to the end.
        var nodes = Load(); nodes.RemoveAll(x => x.Name.Equals(node.Name, StringComparison.OrdinalIgnoreCase)); nodes.Add(node);
        Directory.CreateDirectory(_opt.VmPath); File.WriteAllText(FilePath, JsonSerializer.Serialize(nodes)); } }
}
