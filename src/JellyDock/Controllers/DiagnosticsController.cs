/*
 * Builds a diagnostics zip in memory for a GET request. It holds a summary, the stored nodes.json,
 * one report per node, recent log files and the tail of serial.log. Each text entry comes from a
 * delegate passed to Add, which turns a thrown exception into error text inside that entry, so one
 * failing part still leaves the rest of the archive. Hyper-V states are read once and shared by
 * all node reports, and a node is queried through Docker only when its VM state is Running.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Docker.DotNet.Models;
using JellyDock.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Options;

namespace JellyDock.Controllers;

/// Builds a zip archive with everything that usually explains a problem.
[ApiController]
[Route("api/system/diagnostics")]
public class DiagnosticsController : ControllerBase
{
    private readonly NodeStore _nodes; private readonly HyperVService _hyperV; private readonly DockerClientFactory _factory;
    private readonly LicenseService _license;
    private readonly IOptions<JellyDockOptions> _options;
    private readonly ILogger<DiagnosticsController> _log;

    public DiagnosticsController(NodeStore nodes, HyperVService hyperV, DockerClientFactory factory, LicenseService license,
        IOptions<JellyDockOptions> options, ILogger<DiagnosticsController> log)
    {
        (_nodes, _hyperV, _factory, _license, _options, _log) = (nodes, hyperV, factory, license, options, log);
    }

    [HttpGet]
    public async Task<IActionResult> Download(CancellationToken ct)
    {
        var data = _options.Value.VmPath;
        var ms = new MemoryStream();
        // The third argument keeps ms open. Disposing the archive at the end of this block writes
        // the zip's central directory, and only after that is the stream rewound and returned.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            await Add(zip, "summary.txt", () => SummaryAsync(ct));
            await Add(zip, "nodes.json", () => Task.FromResult(SafeRead(Path.Combine(data, "nodes.json")) ?? "(no nodes.json)"));

            // If the Hyper-V query fails, states stays empty and every node report then says the
            // VM was not found. The case-insensitive comparer lets node names match VM names that
            // differ only in case.
            Dictionary<string, string> states = new(StringComparer.OrdinalIgnoreCase);
            try { states = new Dictionary<string, string>(await _hyperV.GetStatesAsync(), StringComparer.OrdinalIgnoreCase); }
            catch (Exception ex) { await Add(zip, "hyper-v-error.txt", () => Task.FromResult(ex.Message)); }

            // The entry name comes from Safe, so a node called "web 1/a" is written as
            // nodes/web_1_a.txt.
            foreach (var node in _nodes.All())
                await Add(zip, $"nodes/{Safe(node.Name)}.txt", () => NodeReportAsync(node, states, ct));

            // Takes the three log files that sort last by name and copies each one whole, because
            // int.MaxValue means no line limit.
            foreach (var file in Recent(FileLoggerProvider.LogDirectory(data), "jellydock-*.log", 3))
                AddFile(zip, "logs/" + Path.GetFileName(file), file, int.MaxValue);
            var serial = Path.Combine(data, "serial.log");
            // Only the last 800 lines of the serial console log go into the archive.
            if (System.IO.File.Exists(serial)) AddFile(zip, "node-console-serial.log", serial, 800);
        }
        ms.Position = 0;
        _log.LogInformation("Diagnostics downloaded by {User} ({Bytes} bytes)", User.Identity?.Name, ms.Length);
        return File(ms, "application/zip", $"jellydock-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.zip");
    }

    /// <summary>
    /// A license lookup failure becomes one line of the summary, so the other lines are still
    /// returned.
    /// </summary>
    private async Task<string> SummaryAsync(CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"JellyDock {AppInfo.Version}");
        sb.AppendLine($"Created      : {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        sb.AppendLine($"Computer     : {Environment.MachineName}");
        sb.AppendLine($"Windows      : {RuntimeInformation.OSDescription}");
        sb.AppendLine($".NET         : {RuntimeInformation.FrameworkDescription}");
        sb.AppendLine($"Process      : {Environment.ProcessPath}  (service: {WindowsServiceHelpers.IsWindowsService()})");
        sb.AppendLine("Listening on : http://localhost:5757 (and the internal switch address for reverse proxies in a node)");
        sb.AppendLine($"Data folder  : {_options.Value.VmPath}");
        sb.AppendLine($"Nodes        : {_nodes.All().Count}");
        try
        {
            var lic = await _license.ViewAsync(ct);
            sb.AppendLine($"License      : plan {lic.Plan}, state {lic.State}, expires {lic.ExpiresAt:yyyy-MM-dd}, machine id {lic.MachineId}");
            sb.AppendLine($"Usage        : {lic.Usage.Nodes} nodes, {lic.Usage.Containers} running containers");
        }
        catch (Exception ex) { sb.AppendLine("License      : unavailable (" + ex.Message + ")"); }
        return sb.ToString();
    }

    private async Task<string> NodeReportAsync(Node node, Dictionary<string, string> states, CancellationToken ct)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Node {node.Name}  {node.Ip}  secured={node.Secured} plain-port-closed={node.PlainClosed}");
        sb.AppendLine("VM state: " + (states.TryGetValue(node.Name, out var state) ? state : "VM not found in Hyper-V"));
        // This second lookup sets state for the Running check below. Nodes without a VM stop after
        // the first two lines.
        if (!states.TryGetValue(node.Name, out state)) return sb.ToString();

        try
        {
            var hw = await _hyperV.GetSettingsAsync(node.Name);
            sb.AppendLine($"VM: {hw.CpuCount} CPUs, {hw.MemoryMb} MB RAM, disk {hw.DiskGb} GB ({hw.DiskUsedGb} GB used), autostart {hw.AutoStart}");
        }
        catch (Exception ex) { sb.AppendLine("VM settings: " + ex.Message); }

        // Docker is contacted only for a running VM, so a stopped VM yields just its state and
        // hardware line.
        if (!state.Equals("Running", StringComparison.OrdinalIgnoreCase)) return sb.ToString();

        try
        {
            using var client = _factory.Create(node);
            // The 30 second limit is linked to the request token and covers every Docker call
            // below, including the log reads of up to 15 containers.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct); cts.CancelAfter(TimeSpan.FromSeconds(30));
            var info = await client.System.GetSystemInfoAsync(cts.Token);
            // Dividing by 1048576 converts bytes to MB, for example 8589934592 bytes gives 8192
            // MB.
            sb.AppendLine($"Docker {info.ServerVersion}, {info.OperatingSystem}, kernel {info.KernelVersion}, {info.NCPU} CPUs, {info.MemTotal / 1048576} MB RAM");
            sb.AppendLine($"Containers: {info.Containers} ({info.ContainersRunning} running)");
            sb.AppendLine();

            var containers = await client.Containers.ListContainersAsync(new ContainersListParameters { All = true }, cts.Token);
            sb.AppendLine("CONTAINERS");
            foreach (var c in containers.OrderBy(c => c.Names.FirstOrDefault()))
            {
                // Only published ports are listed, as "public:private" pairs such as 8096:8096.
                // Repeated pairs appear once.
                var ports = string.Join(",", c.Ports.Where(p => p.PublicPort > 0).Select(p => $"{p.PublicPort}:{p.PrivatePort}").Distinct());
                sb.AppendLine($"  {c.Names.FirstOrDefault()?.TrimStart('/'),-32} {c.State,-10} {c.Status,-28} {c.Image}  ports[{ports}]");
            }

            sb.AppendLine();
            sb.AppendLine("IMAGES");
            var images = await client.Images.ListImagesAsync(new ImagesListParameters(), cts.Token);
            foreach (var i in images)
                sb.AppendLine($"  {(i.RepoTags?.Count > 0 ? string.Join(",", i.RepoTags.Where(t => t != "<none>:<none>").DefaultIfEmpty("<untagged>")) : "<untagged>"),-50} {i.Size / 1048576} MB");

            sb.AppendLine();
            sb.AppendLine("VOLUMES");
            var volumes = await client.Volumes.ListAsync(cts.Token);
            // A null volume list is treated as empty.
            foreach (var v in volumes.Volumes ?? new List<VolumeResponse>()) sb.AppendLine("  " + v.Name);

            // Logs of the containers that are not running: usually the explanation.
            foreach (var c in containers.Where(c => c.State != "running" && !c.Labels.ContainsKey("jellydock.helper")).Take(15))
            {
                sb.AppendLine();
                sb.AppendLine($"--- last log lines of {c.Names.FirstOrDefault()?.TrimStart('/')} ({c.Status}) ---");
                try
                {
                    // Inspect supplies the exit code and OOM flag, and also the Tty setting that
                    // the log call needs.
                    var inspect = await client.Containers.InspectContainerAsync(c.ID, cts.Token);
                    sb.AppendLine($"exit code {inspect.State.ExitCode}, OOM killed {inspect.State.OOMKilled}, error '{inspect.State.Error}'");
                    // Passing the container's Tty flag lets the client read the log stream in the
                    // matching raw or multiplexed form. Tail limits it to 40 lines.
                    using var logs = await client.Containers.GetContainerLogsAsync(c.ID, inspect.Config.Tty,
                        new ContainerLogsParameters { ShowStdout = true, ShowStderr = true, Tail = "40" }, cts.Token);
                    var (stdout, stderr) = await logs.ReadOutputToEndAsync(cts.Token);
                    // Stdout is written before stderr, so the two are not interleaved in time
                    // order.
                    sb.AppendLine((stdout + stderr).TrimEnd());
                }
                catch (Exception ex) { sb.AppendLine("(not readable: " + ex.Message + ")"); }
            }
        }
        catch (Exception ex) { sb.AppendLine(); sb.AppendLine("Docker could not be queried: " + ex.Message); }

        return sb.ToString();
    }

    // ------------------------------------------------------------ zip

    private static async Task Add(ZipArchive zip, string name, Func<Task<string>> content)
    {
        // The content runs before the entry is created. On failure the entry still exists and
        // holds the error message instead.
        string text;
        try { text = await content(); }
        catch (Exception ex) { text = "(could not be created: " + ex.Message + ")"; }
        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
        // UTF-8 without a byte order mark.
        await using var w = new StreamWriter(entry.Open(), new UTF8Encoding(false));
        await w.WriteAsync(text);
    }

    // Copies the file even when the logger holds it open and lets only the tail through.
    private static void AddFile(ZipArchive zip, string name, string path, int lastLines)
    {
        // Any failure is swallowed. If the open fails no entry is created, but a later failure can
        // leave an empty or partial entry.
        try
        {
            // ReadWrite and Delete sharing let the file be read while another writer still holds
            // it open.
            using var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
            using var dst = entry.Open();
            // int.MaxValue asks for a byte-for-byte copy with no line handling.
            if (lastLines == int.MaxValue) { src.CopyTo(dst); return; }
            using var reader = new StreamReader(src, Encoding.UTF8);
            var keep = new Queue<string>();
            while (reader.ReadLine() is { } line)
            {
                keep.Enqueue(line);
                if (keep.Count > lastLines) keep.Dequeue();
            }
            // Kept lines are rewritten with the platform line ending, so original line endings are
            // not preserved.
            using var writer = new StreamWriter(dst, new UTF8Encoding(false));
            foreach (var line in keep) writer.WriteLine(line);
        }
        catch { }
    }

    /// <summary>
    /// A missing directory gives no files. Otherwise names are sorted descending by ordinal order
    /// and the first count are taken.
    /// </summary>
    private static IEnumerable<string> Recent(string dir, string pattern, int count) =>
        !Directory.Exists(dir) ? Array.Empty<string>()
        : Directory.GetFiles(dir, pattern).OrderByDescending(f => f, StringComparer.Ordinal).Take(count);

    /// <summary>
    /// Returns null both for a missing file and for a read error, and the caller then uses a
    /// placeholder text.
    /// </summary>
    private static string? SafeRead(string path)
    {
        try { return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Every character except letters, digits, '-', '.' and '_' becomes '_', so "a b:c" becomes
    /// "a_b_c".
    /// </summary>
    private static string Safe(string name) => new(name.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' ? ch : '_').ToArray());
}
