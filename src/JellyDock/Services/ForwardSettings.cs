using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using Docker.DotNet;
using Docker.DotNet.Models;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

// Persistent admin-chosen distribution model. Main on the host always forwards
// everything. These ports (sent by the admin from the node panel) decide where a
// node additionally accepts connections:
//   NAT ports  -> the node is also reachable from other machines, not only from
//                localhost: at the node's NAT address on the host AND in the Docker
//                network, while the same ports stay reserved on the host IP.
//   ONLY ports -> the node is reachable ONLY at the node's NAT address on the host
//                (i.e: bind to localhost or virtual machine's address, not to the PC's external address), while the ports stay
//                reserved in Docker and on main.
public record ForwardSettings(
    bool KeepVisitorAddress,
    List<int> OnlyPorts,
    List<int> NatPorts,
    // UDP is a strictly separate list from NatPorts (different protocol).
    List<int> NatUdpPorts)
{
    /// <summary>
    /// A property, so every caller gets fresh, unshared lists.
    /// </summary>
    public static ForwardSettings Default => new(false, new(), new(), new());
}

// Read live on every poll; the file is read again only when its write time changes.
public class ForwardSettingsStore
{
    private readonly IOptions<JellyDockOptions> _options;
    private readonly object _lock = new();
    private ForwardSettings? _cached;
    private DateTime _stamp;

    public ForwardSettingsStore(IOptions<JellyDockOptions> options) => _options = options;

    private string FilePath => Path.Combine(_options.Value.VmPath, "forwarding.json");

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public ForwardSettings Get()
    {
        lock (_lock)
        {
            // A missing file stamps as MinValue, so deleting it changes the stamp and Get falls
            // back to defaults.
            var stamp = File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;
            if (_cached is null || stamp != _stamp)
            {
                _cached = Read();
                _stamp = stamp;
            }

            return _cached;
        }
    }

    private ForwardSettings Read()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var parsed = JsonSerializer.Deserialize<ForwardSettings>(File.ReadAllText(FilePath), Json);
                if (parsed is not null)
                {
                    // Properties missing from the JSON come through as null lists. Replace them
                    // with empty ones so callers never see null.
                    return new ForwardSettings(parsed.KeepVisitorAddress,
                        parsed.OnlyPorts ?? new(), parsed.NatPorts ?? new(), parsed.NatUdpPorts ?? new());
                }
            }
        }
        catch
        {
            // unreadable file -> defaults; replaced on the next save
        }

        return ForwardSettings.Default;
    }

    public ForwardSettings Update(Func<ForwardSettings, ForwardSettings> change)
    {
        lock (_lock)
        {
            // Monitor locks are reentrant, so calling Get here is fine. The change then sees the
            // latest file contents, and no other Update can interleave between reading and
            // writing.
            var updated = change(Get());
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(updated, Json));
            _cached = updated;
            // Take the stamp after writing so the next Get keeps this value instead of parsing the
            // file it just wrote.
            _stamp = File.GetLastWriteTimeUtc(FilePath);
            return updated;
        }
    }

}
