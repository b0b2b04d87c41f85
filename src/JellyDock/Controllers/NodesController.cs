/*
 * HTTP API under api/nodes for the virtual machines held in NodeStore and for the Docker
 * containers running on them. Every action first looks up the node by name and answers 404 through
 * UnknownNode when it is missing. VM actions go through HyperVService, and webhooks.NoteExpected
 * is called before each start, stop or delete. Container actions create a Docker client per call,
 * wrap the calls in DockerRetry and map failures to HTTP codes in Fail. Deploy and UpdateProject
 * read a multipart upload, check its paths, rewrite compose bind mounts, pack the files into a tar
 * and hand it to DeployService. Operator accounts are narrowed through ContainerAccess to the
 * nodes, containers and stacks they may use.
 */
using Docker.DotNet;
using Docker.DotNet.Models;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace JellyDock.Controllers;

[ApiController]
[Route("api/nodes")]
public class NodesController(NodeStore nodes, HyperVService hyperV, DockerClientFactory factory,
    DeployService deploy, GuestDiskService guestDisk, WebhookService webhooks, StatsService stats,
    StatsHistoryService history, LicenseService license, SnapshotService snapshots,
    VCpuEnforcer vcpus, ContainerAccess access, BindMountService binds,
    IOptions<JellyDockOptions> options, ILogger<NodesController> log) : ControllerBase
{
    /// <summary>
    /// 1L &lt;&lt; 30 is 1,073,741,824 bytes. Both upload actions use it for the request size limit
    /// and for the multipart body limit.
    /// </summary>
    private const long MaxUploadBytes = 1L << 30;

    // Bind mounts are rewritten in every top-level compose file of the upload; the folders they
    // refer to are collected for the deployment.
    private static async Task<(List<string> Folders, string? Error)> RewriteWindowsFoldersAsync(
        BindMountService binds, List<(string Path, Func<Stream> Open)> files, CancellationToken ct)
    {
        // Distinct folder names gathered across all compose files, kept in first-seen order and
        // compared case-insensitively.
        var folders = new List<string>();
        for (var i = 0; i < files.Count; i++)
        {
            // Only paths listed in DeployService.ComposeFiles are read here. Every other entry
            // keeps its original opener and goes into the tar unchanged.
            if (!DeployService.ComposeFiles.Contains(files[i].Path))
                continue;
            string text;
            // The upload stream is read to the end here. An unchanged file keeps its original
            // opener, so the tar step opens it a second time later.
            await using (var stream = files[i].Open())
            using (var reader = new StreamReader(stream))
                text = await reader.ReadToEndAsync(ct);
            var rewrite = binds.RewriteCompose(text);
            // The first compose file that reports errors stops the whole rewrite. Its errors are
            // joined with spaces, and the caller answers 400 and ignores the folders.
            if (rewrite.Errors.Count > 0)
                return (folders, string.Join(" ", rewrite.Errors));
            // No folders means nothing was rewritten, so the entry keeps its original bytes and
            // opener.
            if (rewrite.Folders.Count == 0)
                continue;
            // UTF8Encoding(false) writes no byte order mark, so the rewritten compose text starts
            // with its first character.
            var bytes = new System.Text.UTF8Encoding(false).GetBytes(rewrite.Text);
            // The caller's list is changed in place. Each call of the new opener returns a fresh
            // MemoryStream over the rewritten bytes, so the tar step that reads this same list
            // sees the rewritten text.
            files[i] = (files[i].Path, () => new MemoryStream(bytes));
            // Folders reported by several compose files are added once. For example, "Data" and
            // then "data" keep only "Data".
            foreach (var f in rewrite.Folders)
                if (!folders.Contains(f, StringComparer.OrdinalIgnoreCase))
                    folders.Add(f);
        }
        return (folders, null);
    }
    /// <summary>
    /// Only nodes that have an entry in the state map are listed. Operators see only their own
    /// nodes, and the list is sorted by name ignoring case. IsRunning is true when the state equals
    /// "Running" in any letter case.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List()
    {
        try
        {
            // One state lookup serves both as the filter and as the state text of each node, so
            // states[n.Name] below always finds its key.
            var states = await hyperV.GetStatesAsync();
            var list = nodes.All()
                .Where(n => states.ContainsKey(n.Name))
                .Where(n => !access.IsOperator(User) || access.HasNode(User, n.Name))
                .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase)
                .Select(n => new NodeDto(n.Name, states[n.Name],
                    states[n.Name].Equals("Running", StringComparison.OrdinalIgnoreCase),
                    n.Ip, n.Secured, n.PlainClosed));
            return Ok(list);
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Node list failed");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    public record DeleteNodeResult(IList<string> DeletedFiles);

    /// <summary>
    /// The node is taken out of the store and its snapshots are forgotten only after RemoveAsync
    /// returns. If removal throws, the node stays listed and the error goes back as a 500.
    /// </summary>
    [HttpDelete("{name}")]
    public async Task<IActionResult> DeleteNode(string name, [FromQuery] bool deleteDisk = false, CancellationToken ct = default)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        try
        {
            webhooks.NoteExpected(node.Name);
            // deleteDisk and the configured VmPath are passed through. The returned file list
            // becomes the response body.
            var files = await hyperV.RemoveAsync(node.Name, deleteDisk, options.Value.VmPath);
            nodes.Remove(node.Name);
            snapshots.ForgetNode(node.Name);
            log.LogInformation("Node {Node} deleted by {User} (disk deleted: {Disk})",
                node.Name, User.Identity?.Name, deleteDisk);
            return Ok(new DeleteNodeResult(files));
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Deleting node {Node} failed", node.Name);
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// force is passed to StopAsync unchanged. The reply comes only after the stop call returns.
    /// </summary>
    [HttpPost("{name}/stop")]
    public async Task<IActionResult> Stop(string name, [FromQuery] bool force = false)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        try
        {
            webhooks.NoteExpected(node.Name);
            await hyperV.StopAsync(node.Name, force);
            return Ok(new { message = "VM is off." });
        }
        catch (Exception ex)
        {
            log.LogError(ex, "VM stop failed");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpGet("{name}/stats")]
    public async Task<IActionResult> Stats(string name, CancellationToken ct)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        try
        {
            // GrantedIdsAsync returning null means no filtering. Otherwise a copy of the snapshot
            // keeps only the containers whose IDs are in the granted set.
            var snap = await stats.GetAsync(node, ct);
            var granted = await access.GrantedIdsAsync(User, node.Name, ct);
            if (granted is not null) // a metered user only sees the containers they were granted
                snap = snap with { Containers = snap.Containers.Where(c => granted.Contains(c.Id)).ToList() };
            return Ok(snap);
        }
        catch (Exception ex) { return Fail(ex); }
    }

    [HttpGet("{name}/stats/history")]
    public IActionResult StatsHistory(string name, [FromQuery] int minutes = 60)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        // minutes is clamped to 1..1440, so 0 becomes 1 and 5000 becomes 1440. The 360 is passed
        // to history.Get unchanged.
        return Ok(history.Get(node.Name, Math.Clamp(minutes, 1, 1440), 360));
    }

    [HttpGet("{name}/settings")]
    public async Task<IActionResult> GetSettings(string name)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        try { return Ok(await hyperV.GetSettingsAsync(node.Name)); }
        catch (Exception ex)
        {
            log.LogError(ex, "Reading node settings failed");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    /// <summary>
    /// A null field means "leave this setting as it is".
    /// </summary>
    public record SettingsUpdate(int? CpuCount, int? MemoryMb, int? DiskGb, bool? AutoStart);

    // Compute resources (CPU/RAM) can only be changed while the VM is off.
    // Disk can be grown while the VM runs: the virtual disk is enlarged on the host, then the file system
    // inside the VM (the single ext4 fills the virtual disk) is grown through its own Docker.
    [HttpPut("{name}/settings")]
    public async Task<IActionResult> UpdateSettings(string name, [FromBody] SettingsUpdate req, CancellationToken ct)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        // Each range check applies only to a value that was sent, because null never matches "< 1
        // or > 64". CpuCount 0 gives 400, and CpuCount null passes.
        if (req.CpuCount is < 1 or > 64)
            return BadRequest(new { error = "CPUs must be between 1 and 64." });
        if (req.MemoryMb is < 512 or > 1048576)
            return BadRequest(new { error = "RAM must be between 512 MB and 1048576 MB." });
        if (req.DiskGb is < 5 or > 65536)
            return BadRequest(new { error = "Disk must be between 5 and 65536 GB." });
        // Collects one line for each step that was applied. It is trimmed and returned as the
        // message.
        var output = new System.Text.StringBuilder();
        try
        {
            // Every later comparison uses this one reading. The license check gets requested minus
            // current CPUs: 6 wanted with 4 now gives 2, and a decrease gives a negative number.
            var cur = await hyperV.GetSettingsAsync(node.Name);
            // The plan's vCPU limit is checked against the requested change.
            if (req.CpuCount is { } want && await license.CheckVCpusAsync(want - cur.CpuCount, ct) is { } overCpu)
                return StatusCode(402, new { error = overCpu, upgrade = "license" });
            // This is true only when a supplied CPU or RAM value differs from the current one.
            // Sending the current CPU count with no memory leaves it false, so the VM may keep
            // running.
            var computeChange = (req.CpuCount is { } rc && rc != cur.CpuCount)
                || (req.MemoryMb is { } rm && rm != cur.MemoryMb);
            // The state is compared with "Off" exactly, case included. All checks run before any
            // change, so a rejected request changes nothing.
            if (computeChange && cur.State != "Off")
                return Conflict(new { error = "Shut down the VM first: CPUs and RAM can only be changed while it is off." });
            if (req.DiskGb is { } d0)
            {
                // Asking for the current size passes here. That request still needs the VM
                // running, because it is the retry path that only grows the file system.
                if (d0 < cur.DiskGb)
                    return BadRequest(new { error = $"The disk can only grow (currently {cur.DiskGb} GB)." });
                if (cur.State != "Running")
                    return Conflict(new { error = "Start the VM first: the file system inside is grown while it runs." });
            }
            // Autostart is applied first. If a later step throws, the autostart change stays in
            // effect.
            if (req.AutoStart is { } auto && auto != cur.AutoStart)
            {
                await hyperV.SetAutoStartAsync(node.Name, auto);
                output.AppendLine(auto ? "The VM now starts with Windows." : "The VM no longer starts with Windows.");
            }
            if (computeChange)
            {
                // The nullable CPU and memory values are passed as given. The CPU count is
                // recorded with the enforcer only when one was sent and only after SetComputeAsync
                // returns.
                await hyperV.SetComputeAsync(node.Name, req.CpuCount, req.MemoryMb);
                if (req.CpuCount is { } applied) vcpus.Record(node.Name, applied);
                output.AppendLine("CPU/RAM updated. Start the VM to use them.");
            }
            if (req.DiskGb is { } disk)
            {
                // With an equal size the host resize is skipped, but GrowRootAsync below still
                // runs. This is the retry path that the error message points to.
                if (disk > cur.DiskGb)
                {
                    await hyperV.ResizeDiskAsync(node.Name, disk);
                    output.AppendLine($"Virtual disk enlarged to {disk} GB.");
                }
                // The catch filter applies only when the disk was enlarged in this same request. A
                // failed equal-size retry falls through to the outer catch and gives 503 or 500.
                try
                {
                    output.AppendLine(await guestDisk.GrowRootAsync(node, ct));
                }
                catch (Exception ex) when (disk > cur.DiskGb)
                {
                    // The virtual disk is bigger but the file system isn't (yet): say so plainly, with a way out
                    // (retry), instead of a generic Docker error.
                    var reason = ex is HttpRequestException or TaskCanceledException
                        ? $"Docker on the node is not reachable: {ex.Message}"
                        : ex.Message;
                    return StatusCode(500, new
                    {
                        error = $"The virtual disk is now {disk} GB, but the file system in the VM was not grown: {reason} " +
                                "Save again with the same disk size to retry just that step.",
                    });
                }
            }
            // Settings are read again, so the reply shows the values after the changes. The
            // message is empty when nothing was applied.
            return Ok(new { settings = await hyperV.GetSettingsAsync(node.Name), message = output.ToString().Trim() });
        }
        catch (Exception ex)
        {
            log.LogError(ex, "Updating node settings failed");
            // Transport errors and timeouts become 503, and every other exception becomes 500.
            return ex is HttpRequestException or TaskCanceledException
                ? StatusCode(503, new { error = "Docker on the node is not reachable: " + ex.Message })
                : StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpPost("{name}/start")]
    public async Task<IActionResult> Start(string name)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        // The vCPU block is checked before anything touches the VM. The reply is 202 because the
        // start has only been begun.
        if (vcpus.IsBlocked(node.Name))
            return StatusCode(402, new { error = $"{node.Name} has more virtual CPUs than your plan allows (raised outside JellyDock). Reduce its CPUs in the node settings, or use a plan with more (see License).", upgrade = "license" });
        try
        {
            webhooks.NoteExpected(node.Name);
            await hyperV.StartAsync(node.Name);
            return Accepted(new { message = "VM is starting." });
        }
        catch (Exception ex)
        {
            log.LogError(ex, "VM start failed");
            return StatusCode(500, new { error = ex.Message });
        }
    }

    [HttpGet("{name}/containers")]
    public async Task<IActionResult> Containers(string name, CancellationToken ct)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        try
        {
            // The client is created inside the retried lambda, so each attempt gets a new client
            // with QuickTimeout and disposes it.
            var all = await DockerRetry.RunAsync(
                async () =>
                {
                    using var client = factory.Create(node, DockerClientFactory.QuickTimeout);
                    return await client.Containers.ListContainersAsync(
                        new ContainersListParameters { All = true }, ct);
                },
                ct, log);
            var containers = all.Where(c => !c.Labels.ContainsKey("jellydock.internal")).ToList(); // internal temps are never offered
            // Visibility is decided from the display name and the compose project label of each
            // container.
            bool CanSee(ContainerListResponse c) => access.CanControlName(
                User, node.Name, DescribeContainer(c), Label(c, "com.docker.compose.project"));
            // A stack is open only if every one of its containers passes CanSee. A project with
            // one visible and one hidden container maps to false. Containers without a project
            // label take no part.
            var stackOpen = containers
                .Where(c => Label(c, "com.docker.compose.project") is not null)
                .GroupBy(c => Label(c, "com.docker.compose.project")!)
                .ToDictionary(g => g.Key, g => g.All(CanSee));
            var list = containers
                .Where(c => !access.IsOperator(User) || CanSee(c))
                .Select(c =>
                {
                    var project = Label(c, "com.docker.compose.project");
                    return new ContainerDto(c.ID, DescribeContainer(c), c.Image, c.State, c.Status,
                        c.Ports.Where(p => p.PublicPort > 0)
                            .Select(p => $"{p.PublicPort}:{p.PrivatePort}").ToList(),
                        project,
                        Label(c, "com.docker.compose.service"),
                        CanSee(c),
                        project is not null && stackOpen.GetValueOrDefault(project));
                })
                .ToList();
            return Ok(list);
        }
        catch (Exception ex) { return Fail(ex); }
    }

    [HttpGet("{name}/containers/{id}/logs")]
    public async Task<IActionResult> Logs(string name, string id, [FromQuery] int tail = 300,
        CancellationToken ct = default)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        try
        {
            var logs = await DockerRetry.RunAsync(async () =>
            {
                using var client = factory.Create(node);
                // The container is inspected first so that its Tty flag can be passed along.
                // Output from a TTY container is not split into stdout/stderr frames, so it is
                // read differently.
                var inspect = await client.Containers.InspectContainerAsync(id, ct);
                using var stream = await client.Containers.GetContainerLogsAsync(id, inspect.Config.Tty,
                    new ContainerLogsParameters
                    {
                        ShowStdout = true,
                        ShowStderr = true,
                        Timestamps = true,
                        Tail = Math.Clamp(tail, 1, 5000).ToString(),
                    }, ct);
                var text = new System.Text.StringBuilder();
                var buf = new byte[8192];
                // One decoder serves all reads, so a UTF-8 character split across two 8192-byte
                // chunks is completed on the next read. The 4 spare chars leave room for
                // characters completed from bytes held over from the previous read.
                var decoder = System.Text.Encoding.UTF8.GetDecoder();
                var chars = new char[buf.Length + 4];
                // stdout and stderr are appended in the order they are read, each line prefixed by
                // its Docker timestamp, until the stream reports EOF.
                while (true)
                {
                    var r = await stream.ReadOutputAsync(buf, 0, buf.Length, ct);
                    if (r.EOF) break;
                    text.Append(chars, 0, decoder.GetChars(buf, 0, r.Count, chars, 0));
                }
                return text.ToString();
            }, ct, log);
            return Content(logs, "text/plain; charset=utf-8");
        }
        catch (Exception ex) { return Fail(ex); }
    }

    public record RemoveResult(IList<string> RemovedVolumes, IList<string> SkippedVolumes);

    [HttpDelete("{name}/containers/{id}")]
    public async Task<IActionResult> Remove(string name, string id, [FromQuery] bool volumes = false,
        CancellationToken ct = default)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        try
        {
            // Unlike the other actions, one client serves all calls in this action, and each call
            // is retried on its own.
            using var client = factory.Create(node);
            var info = await DockerRetry.RunAsync(() => client.Containers.InspectContainerAsync(id, ct), ct, log);
            // A running or restarting container gives 409. The removal below also uses Force =
            // false.
            if (info.State.Running || info.State.Restarting)
                return Conflict(new { error = "Stop the container before deleting it." });
            // Named volumes are collected before the container is removed, while its mounts can
            // still be inspected. This happens only when volumes is true, and only for mounts of
            // type "volume" with a non-empty name.
            var named = volumes
                ? info.Mounts.Where(m => m.Type == "volume" && !string.IsNullOrEmpty(m.Name))
                    .Select(m => m.Name!).ToList()
                : new List<string>();
            await DockerRetry.RunAsync(() => client.Containers.RemoveContainerAsync(id,
                new ContainerRemoveParameters { RemoveVolumes = volumes, Force = false }, ct), ct, log);
            // Named volumes may be shared, so in-use ones are reported, not deleted.
            var removed = new List<string>();
            var skipped = new List<string>();
            // Each volume is removed without force. A DockerApiException, for example a volume
            // still in use, is recorded as "name: message" in skipped. Other exceptions go to
            // Fail.
            foreach (var volume in named)
            {
                try
                {
                    await DockerRetry.RunAsync(() => client.Volumes.RemoveAsync(volume, false, ct), ct, log);
                    removed.Add(volume);
                }
                catch (DockerApiException ex) { skipped.Add(volume + ": " + ex.Message); }
            }
            return Ok(new RemoveResult(removed, skipped));
        }
        catch (Exception ex) { return Fail(ex); }
    }

    [HttpPost("{name}/containers/{id}/start")]
    public async Task<IActionResult> StartContainer(string name, string id, CancellationToken ct)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        try
        {
            // NoteExpected receives the container ID before the start call. Success gives 204.
            webhooks.NoteExpected(node.Name, id);
            await DockerRetry.RunAsync(async () =>
            {
                using var client = factory.Create(node);
                await client.Containers.StartContainerAsync(id,
                    new ContainerStartParameters(), ct);
            }, ct, log);
            return NoContent();
        }
        catch (Exception ex) { return Fail(ex); }
    }

    [HttpPost("{name}/containers/{id}/restart")]
    public async Task<IActionResult> RestartContainer(string name, string id, CancellationToken ct)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        try
        {
            webhooks.NoteExpected(node.Name, id);
            await DockerRetry.RunAsync(async () =>
            {
                using var client = factory.Create(node);
                // WaitBeforeKillSeconds = 10 lets the container stop on its own for 10 seconds
                // before Docker kills it. StopContainer uses the same value.
                await client.Containers.RestartContainerAsync(id,
                    new ContainerRestartParameters { WaitBeforeKillSeconds = 10 }, ct);
            }, ct, log);
            return NoContent();
        }
        catch (Exception ex) { return Fail(ex); }
    }

    [HttpPost("{name}/containers/{id}/stop")]
    public async Task<IActionResult> StopContainer(string name, string id, CancellationToken ct)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        try
        {
            webhooks.NoteExpected(node.Name, id);
            await DockerRetry.RunAsync(async () =>
            {
                using var client = factory.Create(node);
                await client.Containers.StopContainerAsync(id,
                    new ContainerStopParameters { WaitBeforeKillSeconds = 10 }, ct);
            }, ct, log);
            return NoContent();
        }
        catch (Exception ex) { return Fail(ex); }
    }

    [HttpGet("{name}/deploy")]
    public async Task<IActionResult> DeployStatus(string name, CancellationToken ct)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        var job = deploy.GetJob(node);
        // An operator sees the job only when it names a project and they may see that stack. A job
        // without a project is hidden from operators as well.
        if (access.IsOperator(User) &&
            (job.Project is null || !await access.CanSeeStackAsync(User, node.Name, job.Project, ct)))
            return Ok(new DeployJob(false, false, null, null, "")); // another stack's log stays hidden
        return Ok(job);
    }

    [HttpPost("{name}/deploy/cancel")]
    public IActionResult CancelDeploy(string name)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        // When cancellation succeeds, the current job is returned with 202. With no running
        // deployment the reply is 409.
        return deploy.Cancel(node) ? Accepted(deploy.GetJob(node))
                                 : Conflict(new { error = "No deployment is running on this node." });
    }

    [HttpPost("{name}/deploy")]
    [RequestSizeLimit(MaxUploadBytes)]
    // Must be >= the limit above, or the form read below fails with Content-Length > limit.
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes, ValueCountLimit = 20000)]
    public async Task<IActionResult> Deploy(string name, CancellationToken ct)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        // The body is read in full under the limits set above before any check runs.
        var form = await Request.ReadFormAsync(ct);
        var project = form["project"].ToString().Trim();
        var nameError = DeployService.ValidateProjectName(project);
        if (nameError is not null) return BadRequest(new { error = nameError });
        // The i-th entry of "paths" gives the relative path of the i-th uploaded file, so both
        // counts must match.
        StringValues paths = form["paths"];
        if (form.Files.Count == 0)
            return BadRequest(new { error = "No files uploaded." });
        if (paths.Count != form.Files.Count)
            return BadRequest(new { error = "Upload is incomplete (paths and files do not match)." });
        // Holds openers rather than contents. The rewrite and tar steps open the streams later.
        var files = new List<(string Path, Func<Stream> Open)>();
        // Matching is ordinal, so "App.yml" and "app.yml" count as two different paths.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < form.Files.Count; i++)
        {
            var file = form.Files[i];
            // A missing path is treated as "". SafeRelativePath returns null for any path it
            // rejects, which gives 400.
            var path = DeployService.SafeRelativePath(paths[i] ?? "");
            if (path is null)
                return BadRequest(new { error = $"Invalid file path: '{paths[i]}'." });
            if (!seen.Add(path))
                return BadRequest(new { error = $"Duplicate file path: '{path}'." });
            files.Add((path, file.OpenReadStream));
        }
        if (!files.Any(f => DeployService.ComposeFiles.Contains(f.Path)))
            return BadRequest(new { error = "No compose file in the top level of the upload (" +
                string.Join(", ", DeployService.ComposeFiles) + ")." });
        var (windowsFolders, rewriteError) = await RewriteWindowsFoldersAsync(binds, files, ct);
        if (rewriteError is not null) return BadRequest(new { error = rewriteError });
        // clean is true only when the field reads "true" in any letter case. A missing field or
        // any other text gives false.
        var clean = string.Equals(form["clean"].ToString(), "true", StringComparison.OrdinalIgnoreCase);
        var tar = await DeployService.WriteTarAsync(files, ct);
        // Start returns null when the job was accepted, or an error text when it refused.
        var error = deploy.Start(node, project, tar, clean, new DeployOptions(WindowsFolders: windowsFolders));
        if (error is not null)
        {
            if (tar is not null) { try { System.IO.File.Delete(tar); } catch { } } // Start() never took it
            return Conflict(new { error });
        }
        return Accepted(deploy.GetJob(node));
    }

    /// <summary>
    /// A missing label map, a missing key and an empty value all give null, so an empty label
    /// counts as absent.
    /// </summary>
    private static string? Label(ContainerListResponse c, string key) =>
        c.Labels is not null && c.Labels.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

    [HttpPost("{name}/projects/{project}/update")]
    [RequestSizeLimit(MaxUploadBytes)]
    [RequestFormLimits(MultipartBodyLengthLimit = MaxUploadBytes, ValueCountLimit = 20000)]
    public async Task<IActionResult> UpdateProject(string name, string project, CancellationToken ct)
    {
        var node = nodes.Find(name);
        if (node is null) return UnknownNode(name);
        // The project name from the route is checked before the form body is read.
        var nameError = DeployService.ValidateProjectName(project);
        if (nameError is not null) return BadRequest(new { error = nameError });
        var form = await Request.ReadFormAsync(ct);
        // An empty service means the whole stack is updated.
        var service = form["service"].ToString().Trim();
        if (service.Length > 0)
        {
            var serviceError = DeployService.ValidateServiceName(service);
            if (serviceError is not null) return BadRequest(new { error = serviceError });
        }
        // Metered users may update a stack or service only with access to all of its containers.
        if (!await access.CanUpdateStackAsync(User, node.Name, project, service.Length > 0 ? service : null, ct))
            return StatusCode(403, new { error = service.Length > 0
                ? "Your account may not update this service: it needs access to all of its containers."
                : "Your account may not update this stack: it needs access to all of its containers." });
        var pull = string.Equals(form["pull"].ToString(), "true", StringComparison.OrdinalIgnoreCase);
        StringValues paths = form["paths"];
        // The counts are checked first. Zero files is then allowed when pull is requested, so a
        // pull-only update sends no files.
        if (paths.Count != form.Files.Count)
            return BadRequest(new { error = "Upload is incomplete (paths and files do not match)." });
        if (form.Files.Count == 0 && !pull)
            return BadRequest(new { error = "Drop at least one file, or tick \"Pull newer images\"." });
        ProjectInfo info;
        // Inspection failures go through Fail, so an unreachable node gives 503 rather than 500.
        try { info = await deploy.InspectProjectAsync(node, project, ct); }
        catch (Exception ex) { return Fail(ex); }
        if (!info.Exists)
            return Conflict(new { error = $"No containers of the stack '{project}' were found on this node." });
        // A stack with no known working directory passes. Any other directory than JellyDock's own
        // project folder gives 409.
        if (info.WorkingDir is not null && info.WorkingDir != "/opt/jellydock/projects/" + project)
            return Conflict(new { error = $"This stack was not deployed with JellyDock (it lives in {info.WorkingDir}). Use \"Deploy stack\" once so JellyDock manages its files." });
        // Files inside a directory that a container bind-mounts are left untouched.
        var files = new List<(string Path, Func<Stream> Open)>();
        var skipped = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < form.Files.Count; i++)
        {
            var path = DeployService.SafeRelativePath(paths[i] ?? "");
            if (path is null) return BadRequest(new { error = $"Invalid file path: '{paths[i]}'." });
            if (!seen.Add(path)) return BadRequest(new { error = $"Duplicate file path: '{path}'." });
            // The "/" appended to the directory makes "data" match "data/db.sqlite" but not
            // "data.txt" or "database/x". Each protected directory is listed once, with a trailing
            // slash.
            var protectedDir = info.BindDirs.FirstOrDefault(d => path.StartsWith(d + "/", StringComparison.Ordinal));
            if (protectedDir is not null)
            {
                if (!skipped.Contains(protectedDir + "/")) skipped.Add(protectedDir + "/");
                continue;
            }
            files.Add((path, form.Files[i].OpenReadStream));
        }
        // The note is passed to the deployment only when files were skipped, and is null
        // otherwise.
        var preface = skipped.Count > 0
            ? "Left untouched because containers store data there: " + string.Join(", ", skipped)
            : null;
        // The rewrite runs after filtering, so skipped files are never opened.
        var (windowsFolders, rewriteError) = await RewriteWindowsFoldersAsync(binds, files, ct);
        if (rewriteError is not null) return BadRequest(new { error = rewriteError });
        var tar = await DeployService.WriteTarAsync(files, ct);
        // The service is null for a whole-stack update. clean is always false for updates.
        var options = new DeployOptions(service.Length > 0 ? service : null, pull, preface, true,
            windowsFolders);
        var error = deploy.Start(node, project, tar, false, options);
        if (error is not null)
        {
            if (tar is not null) { try { System.IO.File.Delete(tar); } catch { } }
            return Conflict(new { error });
        }
        return Accepted(deploy.GetJob(node));
    }

    /// <summary>
    /// The error shows the name as requested, not as stored.
    /// </summary>
    private NotFoundObjectResult UnknownNode(string name) =>
        NotFound(new { error = $"Node '{name}' not found." });

    /// <summary>
    /// Every failure is logged. A DockerApiException passes Docker's own status code through, for
    /// example 404 for an unknown container ID. Anything unrecognised becomes 500.
    /// </summary>
    private IActionResult Fail(Exception ex)
    {
        log.LogError(ex, "Docker call failed");
        return ex switch
        {
            // While the VM boots and the service restarts: say "not yet" instead of "gone".
            HttpRequestException or TaskCanceledException or System.Net.Sockets.SocketException
                or IOException
                => StatusCode(503, new { error = "Docker host not reachable: " + ex.Message }),
            DockerApiException api => StatusCode((int)api.StatusCode, new { error = api.Message }),
            _ => StatusCode(500, new { error = ex.Message }),
        };
    }

    /// <summary>
    /// The first name without its leading slash is used, so "/web-1" becomes "web-1". A container
    /// without names falls back to the first 12 characters of its ID.
    /// </summary>
    internal static string DescribeContainer(ContainerListResponse c) =>
        c.Names.FirstOrDefault()?.TrimStart('/') ?? c.ID[..12];
}
