using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Services;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace JellyDock.Controllers;

/// <summary>
/// Docker resources of a node: images, volumes, networks and container files.
/// </summary>
[ApiController]
[Route("api/nodes/{name}")]
public partial class ResourcesController : ControllerBase
{
    private readonly NodeStore _nodes;
    private readonly DockerClientFactory _factory;
    private readonly ILogger<ResourcesController> _logger;

    // this is the ceiling for uploads streamed through a tar
    private const long MaxUploadBytes = 1024L * 1024 * 1024; // 1 GB
    // text editing is for config files, not data
    private const long MaxEditBytes = 1024L * 1024;

    // directory bit of the mode the daemon reports for an archive path
    private const uint ModeDirBit = 0x80000000;

    public ResourcesController(NodeStore nodes, DockerClientFactory factory, IOptions<JellyDockOptions> options, ILogger<ResourcesController> log)
    {
        _nodes = nodes;
        _factory = factory;
        _logger = log;
    }

    // ── Images ──────────────────────────────────────────────────────────────

    public record PruneResult(int Removed, long SpaceReclaimed);

    [HttpGet("images")]
    public async Task<IActionResult> Images(string name, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        try
        {
            var (images, containers) = await DockerRetry.RunAsync(async () =>
            {
                // The client is created inside the delegate, so each run of it uses and disposes
                // its own client.
                using var client = _factory.Create(node);
                var imgs = await client.Images.ListImagesAsync(new ImagesListParameters(), ct);
                var conts = await client.Containers.ListContainersAsync(new ContainersListParameters { All = true }, ct);
                return (imgs, conts);
            }, ct, _logger);

            var dtos = images.Select(i => new ImageDto(
                i.ID,
                (i.RepoTags ?? new List<string>()).Where(t => t != "<none>:<none>").ToList(),
                i.Size,
                i.Created,
                containers.Count(c => c.ImageID == i.ID),
                (i.RepoTags ?? new List<string>()).All(t => t == "<none>:<none>")))
                .OrderByDescending(i => i.Created);

            return Ok(dtos);
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    [HttpPost("images/pull")]
    public async Task<IActionResult> Pull(string name, [FromBody] PullRequest body, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        var spec = body.Image?.Trim() ?? "";
        // reference is <name>[:tag] or <name>@sha256:…
        if (spec.Length == 0 || spec.Any(char.IsWhiteSpace))
            return BadRequest(new { error = "Enter an image name, for example nginx:latest." });

        // Split name and tag for the API. Digests go through with the sha in the tag slot.
        string image = spec, tag = "latest";
        var at = spec.IndexOf('@');
        // "app@sha256:abc" becomes image "app" with tag "sha256:abc".
        if (at > 0) { image = spec[..at]; tag = spec[(at + 1)..]; }
        else
        {
            // a ':' after the last '/' is the tag separator; otherwise it's a registry port
            var colon = spec.LastIndexOf(':');
            // The tag colon must come after the last '/'. "nginx:1.25" splits into nginx and 1.25.
            // "registry:5000/app" has its colon before the slash, so it stays whole with tag
            // "latest".
            if (colon > spec.LastIndexOf('/')) { image = spec[..colon]; tag = spec[(colon + 1)..]; }
        }

        string? pullError = null;

        try
        {
            using var client = _factory.Create(node);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // big multi-layer images can run long; give it room but not forever
            timeout.CancelAfter(TimeSpan.FromMinutes(20));

            await client.Images.CreateImageAsync(
                new ImagesCreateParameters { FromImage = image, Tag = tag },
                null,
                new InlineProgress<JSONMessage>(m =>
                {
                    // Pull failures arrive as messages in the progress stream and may not throw.
                    // The last error seen is reported.
                    if (!string.IsNullOrEmpty(m.ErrorMessage)) pullError = m.ErrorMessage;
                }),
                timeout.Token);

            if (pullError is not null)
                return BadRequest(new { error = pullError });

            return NoContent();
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    [HttpDelete("images")]
    public async Task<IActionResult> RemoveImage(string name, [FromQuery] string id, [FromQuery] bool force = false, CancellationToken ct = default)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);
        if (string.IsNullOrWhiteSpace(id)) return BadRequest(new { error = "Image id missing." });

        try
        {
            using var client = _factory.Create(node);
            await DockerRetry.RunAsync(
                () => client.Images.DeleteImageAsync(id, new ImageDeleteParameters { Force = force }, ct),
                ct, _logger);
            return NoContent();
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    /// <summary>Deletes dangling (untagged) images. <c>all=true</c> removes every image not used by a container.</summary>
    [HttpPost("images/prune")]
    public async Task<IActionResult> PruneImages(string name, [FromQuery] bool all = false, CancellationToken ct = default)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        try
        {
            using var client = _factory.Create(node);
            var result = await client.Images.PruneImagesAsync(new ImagesPruneParameters
            {
                Filters = new Dictionary<string, IDictionary<string, bool>>
                {
                    ["dangling"] = new Dictionary<string, bool> { [all ? "false" : "true"] = true }
                }
            }, ct);

            // SpaceReclaimed is unsigned in the API model and is cast for the result.
            return Ok(new PruneResult(result.ImagesDeleted?.Count ?? 0, (long)result.SpaceReclaimed));
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    // ── Volumes ─────────────────────────────────────────────────────────────

    [HttpGet("volumes")]
    public async Task<IActionResult> Volumes(string name, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        try
        {
            var (volumes, containers) = await DockerRetry.RunAsync(async () =>
            {
                using var client = _factory.Create(node);
                var vols = await client.Volumes.ListAsync(ct);
                var conts = await client.Containers.ListContainersAsync(new ContainersListParameters { All = true }, ct);
                return (vols, conts);
            }, ct, _logger);

            // Sizes need a separate, slower call; it times out or isn't available on
            // some engines, so this never fails the whole list.
            var sizes = await VolumeSizesAsync(node, ct);

            var mapped = (volumes.Volumes ?? new List<VolumeResponse>()).Select(v => new VolumeDto(
                v.Name,
                v.Driver,
                v.CreatedAt,
                sizes.TryGetValue(v.Name, out var size) && size >= 0 ? size : null,
                containers
                    .Where(c => c.Mounts != null && c.Mounts.Any(m => m.Type == "volume" && m.Name == v.Name))
                    .Select(c => c.Names.FirstOrDefault()?.TrimStart('/') ?? c.ID[..12])
                    .ToList()))
                .OrderBy(v => v.Name, StringComparer.OrdinalIgnoreCase);

            return Ok(mapped);
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    /// <summary>Volume sizes from UsageData.Size of /system/df. Negative values mean the engine doesn't report it.</summary>
    private async Task<Dictionary<string, long>> VolumeSizesAsync(Node node, CancellationToken ct)
    {
        var sizes = new Dictionary<string, long>();
        try
        {
            // size needs compute over the whole volume tree, so give it much longer than other calls get
            var (http, baseUrl) = _factory.CreateHttp(node, TimeSpan.FromSeconds(25));
            using (http)
            {
                var json = await http.GetStringAsync($"{baseUrl}/system/df", ct);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty("Volumes", out var volumes) && volumes.ValueKind == JsonValueKind.Array)
                {
                    foreach (var v in volumes.EnumerateArray())
                    {
                        if (v.TryGetProperty("Name", out var name)
                            && v.TryGetProperty("UsageData", out var usage)
                            && usage.TryGetProperty("Size", out var size)
                            && size.TryGetInt64(out var bytes))
                        {
                            // A missing name maps to the key ""; a duplicate name keeps the last
                            // size.
                            sizes[name.GetString() ?? ""] = bytes;
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning("Volume sizes not available: {Message}", ex.Message);
        }

        return sizes;
    }

    [HttpDelete("volumes/{volume}")]
    public async Task<IActionResult> RemoveVolume(string name, string volume, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        try
        {
            using var client = _factory.Create(node);
            // not forced: a volume in use returns 409, which is what we want to show
            await DockerRetry.RunAsync(() => client.Volumes.RemoveAsync(volume, false, ct), ct, _logger);
            return NoContent();
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    /// <summary>Deletes all volumes no container references.</summary>
    [HttpPost("volumes/prune")]
    public async Task<IActionResult> PruneVolumes(string name, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        try
        {
            using var client = _factory.Create(node);
            var result = await client.Volumes.PruneAsync(new VolumesPruneParameters(), ct);
            return Ok(new PruneResult(result.VolumesDeleted?.Count ?? 0, (long)result.SpaceReclaimed));
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    // ── Networks ────────────────────────────────────────────────────────────

    /// <summary>Docker refuses to remove these three; the server enforces it.</summary>
    private static readonly HashSet<string> BuiltInNetworks = new(StringComparer.Ordinal) { "bridge", "host", "none" };

    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9_.-]{0,62}$")]
    private static partial Regex NetworkNameRule();

    [HttpGet("networks")]
    public async Task<IActionResult> Networks(string name, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        try
        {
            var (nets, containers) = await DockerRetry.RunAsync(async () =>
            {
                using var client = _factory.Create(node);
                var n = await client.Networks.ListNetworksAsync(new NetworksListParameters(), ct);
                var c = await client.Containers.ListContainersAsync(new ContainersListParameters { All = true }, ct);
                return (n, c);
            }, ct, _logger);

            var mapped = nets.Select(n => new NetworkDto(
                n.ID,
                n.Name,
                n.Driver,
                n.Scope,
                n.Internal,
                n.IPAM?.Config?.FirstOrDefault()?.Subnet,
                n.IPAM?.Config?.FirstOrDefault()?.Gateway,
                n.Created,
                containers
                    .Where(c => c.NetworkSettings?.Networks?.ContainsKey(n.Name) ?? false)
                    .Select(c => c.Names.FirstOrDefault()?.TrimStart('/') ?? c.ID[..12])
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList(),
                BuiltInNetworks.Contains(n.Name),
                n.Labels != null && n.Labels.TryGetValue("com.docker.compose.project", out var p) && p.Length > 0 ? p : null))
                .OrderBy(n => n.BuiltIn)
                .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase);

            return Ok(mapped);
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    /// <summary>Creates a user-defined network with the bridge, macvlan or ipvlan driver.</summary>
    [HttpPost("networks")]
    public async Task<IActionResult> CreateNetwork(string name, [FromBody] NewNetwork body, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        var netName = body.Name?.Trim() ?? "";
        // Allows 1 to 63 characters after trimming, starting with a letter or digit.
        if (!NetworkNameRule().IsMatch(netName))
            return BadRequest(new { error = "The name needs 1-63 letters, digits or _ . - and must start with a letter or digit." });
        // Checked after the pattern, because "bridge", "host" and "none" all pass it. The result
        // is a 409 rather than a 400.
        if (BuiltInNetworks.Contains(netName))
            return Conflict(new { error = $"'{netName}' is one of Docker's own networks." });

        var driver = string.IsNullOrWhiteSpace(body.Driver) ? "bridge" : body.Driver.Trim();
        if (driver is not ("bridge" or "macvlan" or "ipvlan"))
            return BadRequest(new { error = "Driver must be bridge, macvlan or ipvlan." });

        var subnet = body.Subnet?.Trim();
        // An empty subnet is allowed and leaves address assignment to the daemon (IPAM null). A
        // given one must parse as CIDR.
        if (!string.IsNullOrEmpty(subnet) && !System.Net.IPNetwork.TryParse(subnet, out _))
            return BadRequest(new { error = "The subnet must look like 172.30.0.0/16." });

        try
        {
            using var client = _factory.Create(node);
            var result = await DockerRetry.RunAsync(() => client.Networks.CreateNetworkAsync(new NetworksCreateParameters
            {
                Name = netName,
                Driver = driver,
                Internal = body.Internal,
                CheckDuplicate = true,
                IPAM = string.IsNullOrEmpty(subnet) ? null : new IPAM
                {
                    Config = new List<IPAMConfig> { new() { Subnet = subnet } }
                }
            }, ct), ct, _logger);

            _logger.LogInformation("Network {Network} created on {Node} by {User}", netName, node.Name, User.Identity?.Name);
            return Ok(new { id = result.ID });
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    [HttpDelete("networks/{network}")]
    public async Task<IActionResult> RemoveNetwork(string name, string network, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);
        // The check is by name; the daemon still has its own refusal for these networks.
        if (BuiltInNetworks.Contains(network))
            return Conflict(new { error = $"'{network}' is one of Docker's own networks and cannot be removed." });

        try
        {
            using var client = _factory.Create(node);
            await DockerRetry.RunAsync(() => client.Networks.DeleteNetworkAsync(network, ct), ct, _logger);
            return NoContent();
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    /// <summary>Removes every user-defined network that has no containers on it.</summary>
    [HttpPost("networks/prune")]
    public async Task<IActionResult> PruneNetworks(string name, CancellationToken ct)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        try
        {
            using var client = _factory.Create(node);
            var result = await client.Networks.PruneNetworksAsync(new NetworksDeleteUnusedParameters(), ct);
            // Network prune reports no reclaimed space, so 0 is returned.
            return Ok(new PruneResult(result.NetworksDeleted?.Count ?? 0, 0));
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    // ── Container files ─────────────────────────────────────────────────────

    [GeneratedRegex(@"^(?<mode>[-dlbcps][rwxsStT-]{9}[.+@]?)\s+\d+\s+\S+\s+\S+\s+(?<size>\d+(?:,\s*\d+)?)\s+(?<date>\w{3}\s+\d{1,2}\s+(?:\d{1,2}:\d{2}|\d{4})|\d{4}-\d{2}-\d{2}(?:\s+\d{2}:\d{2}(?::\d{2}(?:\.\d+)?)?(?:\s+[+-]\d{4})?)?)\s+(?<name>.+)$")]
    private static partial Regex LsLine();

    /// <summary>Rejects anything that is not a plain absolute path, so a crafted parameter can't smuggle an exec argument.</summary>
    private static string? ValidatePath(string path)
    {
        // The leading '/' also means the path can never be read as an option by ls, mkdir or rm.
        if (string.IsNullOrEmpty(path) || path[0] != '/') return "The path must be absolute (start with /).";
        if (path.Contains('\0') || path.Contains('\n')) return "Invalid path.";
        return null;
    }

    [HttpGet("containers/{id}/files")]
    public async Task<IActionResult> ListFiles(string name, string id, [FromQuery] string path = "/", CancellationToken ct = default)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        var pathError = ValidatePath(path);
        if (pathError is not null) return BadRequest(new { error = pathError });

        try
        {
            using var client = _factory.Create(node);
            if (await NotRunning(client, id, ct) is { } stopped) return stopped;

            // ls -p marks directories with a trailing slash; busybox produces the same -l columns.
            var dir = path.EndsWith('/') ? path : path + "/";
            // The trailing slash makes ls list the contents of a symlinked directory instead of
            // the link itself. -A leaves out . and .. entries.
            var r = await ContainerExec.RunAsync(client, id, new[] { "ls", "-lAp", dir }, ct);
            if (r.ExitCode != 0)
                return BadRequest(new { error = FirstLine(r.Stderr) ?? $"Cannot list {path} (is the container image missing 'ls'?)." });

            var entries = new List<FileEntryDto>();
            foreach (var raw in r.Stdout.Split('\n'))
            {
                // Matches lines like "drwxr-xr-x  2 root root 4096 Jan  5 12:00 etc/". The date is
                // either "Mmm dd HH:MM|YYYY" or an ISO form such as "2024-01-05 12:00:00.000
                // +0000". The optional . + @ after the mode are ls's per-file markers.
                var line = LsLine().Match(raw.TrimEnd('\r'));
                if (!line.Success) continue; // "total 0" lines, empty lines, etc.

                var mode = line.Groups["mode"].Value;
                var n = line.Groups["name"].Value;
                string? linkTarget = null;
                var arrow = n.IndexOf(" -> ", StringComparison.Ordinal);
                // Only a symlink line is split at " -> ". A regular file whose name contains " ->
                // " keeps its whole name.
                if (mode[0] == 'l' && arrow > 0) { linkTarget = n[(arrow + 4)..]; n = n[..arrow]; }

                var isDir = mode[0] == 'd';
                // Strips the slash that -p appends to directories, so "etc/" is listed as "etc".
                n = n.TrimEnd('/');

                // Size can be "5,  6" for device nodes; treat that as zero rather than fail the listing.
                var s = line.Groups["size"].Value;
                // A device node shows "major, minor" in the size column; that becomes 0. A failed
                // parse also leaves size at 0.
                long.TryParse(s.Contains(',') ? "0" : s, out var size);

                entries.Add(new FileEntryDto(n, isDir ? "dir" : mode[0] == 'l' ? "link" : mode[0] == '-' ? "file" : "other", size, line.Groups["date"].Value, mode, linkTarget));
            }

            return Ok(entries);
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    [HttpGet("containers/{id}/files/download")]
    public async Task<IActionResult> Download(string name, string id, [FromQuery] string path, CancellationToken ct = default)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        var pathError = ValidatePath(path);
        if (pathError is not null) return BadRequest(new { error = pathError });

        try
        {
            using var client = _factory.Create(node);
            var response = await client.Containers.GetArchiveFromContainerAsync(id,
                new GetArchiveFromContainerParameters { Path = path }, false, ct);
            await using var tarStream = response.Stream;

            // The daemon reports a Go-style file mode whose top bit marks a directory.
            var isDir = (response.Stat.Mode & ModeDirBit) != 0;
            // The last non-empty segment names the download: "/var/log/" gives "log", and "/"
            // gives "root".
            var baseName = path.TrimEnd('/').Split('/').LastOrDefault() is { Length: > 0 } b ? b : "root";

            if (isDir)
            {
                // Stream the tar as-is; the browser just needs a name and a type.
                Response.ContentType = "application/x-tar";
                Response.Headers.ContentDisposition = $"attachment; filename*=UTF-8''{Uri.EscapeDataString(baseName)}.tar";
                // The daemon's tar goes out unchanged, including its top-level folder entry.
                await tarStream.CopyToAsync(Response.Body, ct);
                return new EmptyResult();
            }
            else
            {
                // A single file: take its data stream out of the one-entry archive.
                using var reader = new System.Formats.Tar.TarReader(tarStream, leaveOpen: false);
                // A single file comes back as a one-entry archive. A null DataStream means that
                // entry has no data, for example a symlink or device.
                var entry = await reader.GetNextEntryAsync(copyData: true, ct);
                if (entry?.DataStream is null) return NotFound(new { error = "Not a regular file." });

                Response.ContentType = "application/octet-stream";
                Response.ContentLength = entry.Length;
                Response.Headers.ContentDisposition = $"attachment; filename*=UTF-8''{Uri.EscapeDataString(baseName)}";
                await entry.DataStream.CopyToAsync(Response.Body, ct);
                return new EmptyResult();
            }
        }
        catch (Exception ex)
        {
            var failed = Fail(ex);
            // Once headers are sent, the status can't change, so the error result is only returned
            // before that.
            if (!Response.HasStarted) return failed;
            HttpContext.Abort(); // the body has begun: a cut connection tells the browser the file is incomplete
            return new EmptyResult();
        }
    }

    /// <summary>Text files up to MaxEditBytes are editable in place. Binary or oversized ones return 415/413.</summary>
    [HttpGet("containers/{id}/files/content")]
    public async Task<IActionResult> ReadContent(string name, string id, [FromQuery] string path, CancellationToken ct = default)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        var pathError = ValidatePath(path);
        if (pathError is not null) return BadRequest(new { error = pathError });

        try
        {
            using var client = _factory.Create(node);
            var response = await client.Containers.GetArchiveFromContainerAsync(id,
                new GetArchiveFromContainerParameters { Path = path }, false, ct);
            await using var tarStream = response.Stream;

            if ((response.Stat.Mode & ModeDirBit) != 0)
                return BadRequest(new { error = "This is a folder, not a file." });
            // Checked against the stat before any data is read, so oversized files are never
            // pulled through the tar. The message rounds down: 3,145,728 bytes is reported as 3072
            // KB.
            if (response.Stat.Size > MaxEditBytes)
                return StatusCode(413, new { error = $"The file is {response.Stat.Size / 1024} KB. Only files up to 1 MB can be edited here; download it instead." });

            using var reader = new System.Formats.Tar.TarReader(tarStream, leaveOpen: false);
            // copyData: true buffers the entry's data; the size check above bounds that buffer at
            // 1 MB.
            var entry = await reader.GetNextEntryAsync(copyData: true, ct);
            if (entry?.DataStream is null)
                return BadRequest(new { error = "Not a regular file." });

            await using var ms = new MemoryStream();
            await entry.DataStream.CopyToAsync(ms, ct);
            var bytes = ms.ToArray();

            // A NUL byte anywhere is the usual heuristic: text doesn't have them.
            if (Array.IndexOf(bytes, (byte)0) >= 0)
                return StatusCode(415, new { error = "This looks like a binary file and cannot be edited as text." });

            string text;
            try
            {
                // strict decoder: invalid UTF-8 throws instead of becoming replacement characters.
                text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return StatusCode(415, new { error = "The file is not valid UTF-8 text." });
            }

            return Ok(new FileContentDto(text, bytes.Length));
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    public record FileContentDto(string Content, long Size);

    /// <summary>Replaces the file's bytes by streaming them into <c>head -c</c> inside the container.</summary>
    [HttpPut("containers/{id}/files/content")]
    public async Task<IActionResult> SaveContent(string name, string id, [FromQuery] string path, [FromBody] SaveContentRequest body, CancellationToken ct = default)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        var pathError = ValidatePath(path);
        if (pathError is not null) return BadRequest(new { error = pathError });

        // The 1 MB limit counts UTF-8 bytes, not characters: 600,000 'é' characters encode to
        // 1,200,000 bytes and get 413. GetBytes never prepends a BOM.
        var bytes = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(body.Content ?? "");
        if (bytes.Length > MaxEditBytes)
            return StatusCode(413, new { error = "The text is larger than 1 MB." });

        try
        {
            using var client = _factory.Create(node);
            if (await NotRunning(client, id, ct) is { } stopped) return stopped;

            var run = new ContainerExecCreateParameters
            {
                AttachStdin = true, AttachStdout = true, AttachStderr = true,
                // `head -c N >FILE`: writes exactly the given bytes then stops.
                Cmd = new List<string> { "sh", "-c", "head -c \"$2\" > \"$1\"", "sh", path, bytes.Length.ToString() },
            };

            var exec = await client.Exec.ExecCreateContainerAsync(id, run, ct);
            using var stream = await client.Exec.StartAndAttachContainerExecAsync(exec.ID, false, ct);
            // With zero bytes nothing is written; the redirection has already truncated the file,
            // so saving empty text leaves an empty file.
            if (bytes.Length > 0)
                await stream.WriteAsync(bytes, 0, bytes.Length, ct);

            var (_, stderr) = await stream.ReadOutputToEndAsync(ct);
            // The exit code is read only after the output has been drained, so the exec has
            // finished by then.
            var inspect = await client.Exec.InspectContainerExecAsync(exec.ID, ct);
            if (inspect.ExitCode != 0)
                return BadRequest(new { error = FirstLine(stderr) ?? "The file could not be saved (is it read-only?)." });

            return NoContent();
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    public record SaveContentRequest(string? Content);

    /// <summary>Multipart upload. Wraps each file in a PAX tar entry; the daemon extracts it at `path`.</summary>
    [HttpPost("containers/{id}/files/upload")]
    [RequestSizeLimit(MaxUploadBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes)]
    public async Task<IActionResult> Upload(string name, string id, [FromQuery] string path, CancellationToken ct = default)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        var pathError = ValidatePath(path);
        if (pathError is not null) return BadRequest(new { error = pathError });

        if (!Request.HasFormContentType)
            return BadRequest(new { error = "Send the files as multipart form data." });

        var form = await Request.ReadFormAsync(ct);
        // If every file name is skipped, the archive has no entries and the call still returns
        // 204.
        if (form.Files.Count == 0)
            return BadRequest(new { error = "No file selected." });

        // Spool the tar on local disk, then hand it to the daemon.
        var tarPath = Path.Combine(Path.GetTempPath(), $"jd-upload-{Guid.NewGuid():N}.tar");
        try
        {
            // The writer is disposed at the end of this block, which writes the tar end marker and
            // flushes the file before it is reopened for reading.
            await using (var fs = System.IO.File.Create(tarPath))
            {
                await using var writer = new System.Formats.Tar.TarWriter(fs, System.Formats.Tar.TarEntryFormat.Pax, leaveOpen: false);
                foreach (var file in form.Files)
                {
                    // Only the last segment of the client's file name is kept, so every entry
                    // lands directly in the target folder. A name with no file part is skipped.
                    var entryName = Path.GetFileName(file.FileName);
                    if (string.IsNullOrEmpty(entryName)) continue;

                    await using var content = file.OpenReadStream();
                    var entry = new System.Formats.Tar.PaxTarEntry(System.Formats.Tar.TarEntryType.RegularFile, entryName)
                    {
                        Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead,
                        DataStream = content
                    };
                    await writer.WriteEntryAsync(entry, ct);
                }
            }

            using var client = _factory.Create(node);
            if (await NotRunning(client, id, ct) is { } stopped) return stopped;

            await using var tar = System.IO.File.OpenRead(tarPath);
            await client.Containers.ExtractArchiveToContainerAsync(id,
                new ContainerPathStatParameters { Path = path }, tar, ct);

            return NoContent();
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
        finally
        {
            try { System.IO.File.Delete(tarPath); } catch { /* best effort */ }
        }
    }

    [HttpPost("containers/{id}/files/mkdir")]
    public async Task<IActionResult> MakeDir(string name, string id, [FromQuery] string path, CancellationToken ct = default)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        var pathError = ValidatePath(path);
        if (pathError is not null) return BadRequest(new { error = pathError });

        try
        {
            using var client = _factory.Create(node);
            if (await NotRunning(client, id, ct) is { } stopped) return stopped;

            // -p creates missing parents and succeeds if the folder already exists.
            var r = await ContainerExec.RunAsync(client, id, new[] { "mkdir", "-p", path }, ct);
            return r.ExitCode == 0
                ? NoContent()
                : BadRequest(new { error = FirstLine(r.Stderr) ?? "Could not create the folder." });
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    [HttpDelete("containers/{id}/files")]
    public async Task<IActionResult> DeleteFile(string name, string id, [FromQuery] string path, CancellationToken ct = default)
    {
        var node = _nodes.Find(name);
        if (node is null) return UnknownNode(name);

        var pathError = ValidatePath(path);
        if (pathError is not null) return BadRequest(new { error = pathError });
        // "/" and "//" both trim to empty and are refused here.
        if (path.TrimEnd('/').Length == 0) return BadRequest(new { error = "The root folder cannot be deleted." });

        try
        {
            using var client = _factory.Create(node);
            if (await NotRunning(client, id, ct) is { } stopped) return stopped;

            // -f makes a missing path succeed with exit code 0, so deleting something already gone
            // returns 204.
            var r = await ContainerExec.RunAsync(client, id, new[] { "rm", "-rf", path }, ct);
            return r.ExitCode == 0
                ? NoContent()
                : BadRequest(new { error = FirstLine(r.Stderr) ?? "Could not delete it." });
        }
        catch (Exception ex)
        {
            return Fail(ex);
        }
    }

    /// <summary>
    /// Returns null for empty or whitespace-only text, so callers fall back to their own message
    /// with ??.
    /// </summary>
    private static string? FirstLine(string text) => text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);

    // ── shared ──────────────────────────────────────────────────────────────

    private async Task<IActionResult?> NotRunning(DockerClient client, string id, CancellationToken ct)
    {
        // An unknown container ID throws here, and Fail turns it into the daemon's status.
        var info = await client.Containers.InspectContainerAsync(id, ct);
        // Only running containers accept exec; returning the 409 up front is clearer
        // than letting exec_create fail with a Docker-internal message.
        return info.State.Running ? null : Conflict(new { error = "The container must be running." });
    }

    private NotFoundObjectResult UnknownNode(string name) => NotFound(new { error = $"Node '{name}' not found." });

    private IActionResult Fail(Exception ex)
    {
        _logger.LogError(ex, "Docker call failed");

        return ex switch
        {
            HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException or IOException =>
                StatusCode(503, new { error = $"Docker host not reachable: {ex.Message}" }),

            DockerApiException de => StatusCode((int)de.StatusCode, new { error = de.Message }),

            _ => StatusCode(500, new { error = ex.Message })
        };
    }
}
