using System.Formats.Tar;
using System.Text;
using System.Text.RegularExpressions;
using Docker.DotNet.Models;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>State of a compose deploy job, with a log.</summary>
/// <param name="Running">Whether it is currently deployed.</param>
/// <param name="Finished">Work is done (success or error).</param>
/// <param name="Error">Error text (only with <c>finished</c>).</param>
/// <param name="Project">Compose project name (<c>null</c> until known).</param>
/// <param name="Log">Log output as text.</param>
/// <param name="Cancelled">The job was aborted at the operator's request ("Cancel").</param>
public record DeployJob(bool Running, bool Finished, string? Error, string? Project, string Log,
    bool Cancelled = false);

/// <summary>Options of a compose deploy.</summary>
/// <param name="Service">Only deploy one service (e.g. after an image update).</param>
/// <param name="Pull">Pull the images anyway before the compose up.</param>
/// <param name="Preface">Text before the first "=== " heading (e.g. a warning before an update).</param>
/// <param name="RequireExistingCompose">Require the project's existing compose file.</param>
/// <param name="WindowsFolders">Windows data folders (e.g. <c>D:/JellyDock/jellyfin/cache</c>) on native Windows hosts; unused on Linux.</param>
public record DeployOptions(
    string? Service = null,
    bool Pull = false,
    string? Preface = null,
    bool RequireExistingCompose = false,
    IReadOnlyList<string>? WindowsFolders = null);

/// <summary>
/// Project info from the container labels: whether it exists, its working
/// directory and its bind-mount host paths (where further files may live, e.g. a
/// Caddyfile referenced via <c>../../..</c>).
/// </summary>
public record ProjectInfo(bool Exists, string? WorkingDir, IReadOnlyList<string> BindDirs);

/// <summary>
/// Compose deploys onto a node: the files go to <c>/opt/jellydock/projects/&lt;project&gt;</c> on the node and
/// <c>docker compose</c> runs there, so the containers carry that directory as their working dir. One deploy per node
/// at a time, in the background, with a log that is polled.
/// </summary>
public partial class DeployService(GuestDiskService guest, BindMountService binds, DockerClientFactory factory,
    IOptions<JellyDockOptions> options, ILogger<DeployService> log)
{
    private const string ProjectsDir = "/opt/jellydock/projects";

    /// <summary>The file names docker compose looks for, in its order.</summary>
    public static readonly IReadOnlyList<string> ComposeFiles =
        ["compose.yaml", "compose.yml", "docker-compose.yaml", "docker-compose.yml"];

    [GeneratedRegex("^[a-z0-9][a-z0-9_-]*$")]
    private static partial Regex ProjectName();
    [GeneratedRegex("^[a-zA-Z0-9][a-zA-Z0-9._-]*$")]
    private static partial Regex ServiceName();

    private readonly Dictionary<string, Job> _jobs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Compose project names: lowercase letters, digits, '-' and '_', starting with a letter or digit.</summary>
    public static string? ValidateProjectName(string project)
    {
        if (string.IsNullOrEmpty(project)) return "Enter a project name.";
        return ProjectName().IsMatch(project) ? null
            : "The project name may only contain lowercase letters, digits, '-' and '_', and must start with a letter or digit.";
    }

    public static string? ValidateServiceName(string service) =>
        ServiceName().IsMatch(service) ? null
            : "The service name may only contain letters, digits, '.', '-' and '_', and must start with a letter or digit.";

    /// <summary>The upload path as a relative path with '/' separators, or null when it is absolute, leaves the
    /// project directory or is odd (a drive letter, control characters, nothing left).</summary>
    public static string? SafeRelativePath(string path)
    {
        if (path.Any(char.IsControl)) return null;
        path = path.Replace('\\', '/');
        if (path.StartsWith('/')) return null;
        var parts = path.Split('/').Where(p => p.Length > 0 && p != ".").ToList();
        if (parts.Count == 0 || parts.Contains("..")) return null;
        if (parts[0].Length >= 2 && parts[0][1] == ':' && char.IsAsciiLetter(parts[0][0])) return null;
        return string.Join('/', parts);
    }

    /// <summary>Spools the files into a temp tar; null when there are none.</summary>
    public static async Task<string?> WriteTarAsync(IReadOnlyCollection<(string Path, Func<Stream> Open)> files,
        CancellationToken ct)
    {
        if (files.Count == 0) return null;
        var tarPath = Path.Combine(Path.GetTempPath(), $"jd-deploy-{Guid.NewGuid():N}.tar");
        try
        {
            await using var fs = File.Create(tarPath);
            await using var writer = new TarWriter(fs, TarEntryFormat.Pax, leaveOpen: false);
            foreach (var (path, open) in files)
            {
                await using var content = open();
                await writer.WriteEntryAsync(new PaxTarEntry(TarEntryType.RegularFile, path)
                {
                    Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead,
                    DataStream = content,
                }, ct);
            }
        }
        catch
        {
            try { File.Delete(tarPath); } catch { }
            throw;
        }
        return tarPath;
    }

    /// <summary>Starts the deploy in the background and takes over the tar. Error text when it cannot start.</summary>
    public string? Start(Node node, string project, string? tar, bool clean, DeployOptions deployOptions)
    {
        Job job;
        lock (_jobs)
        {
            if (_jobs.TryGetValue(node.Name, out var current) && current.Running)
                return $"A deployment ('{current.Project}') is already running on {node.Name}. Wait for it or cancel it.";
            job = new Job(project);
            _jobs[node.Name] = job;
        }
        _ = Task.Run(() => RunAsync(node, job, tar, clean, deployOptions));
        return null;
    }

    public DeployJob GetJob(Node node)
    {
        lock (_jobs)
            return _jobs.TryGetValue(node.Name, out var job) ? job.Snapshot() : new DeployJob(false, false, null, null, "");
    }

    /// <summary>Cancels the running deploy of the node; false when none runs.</summary>
    public bool Cancel(Node node)
    {
        Job? job;
        lock (_jobs)
            if (!_jobs.TryGetValue(node.Name, out job) || !job.Running)
                return false;
        job.Cts.Cancel();
        return true;
    }

    /// <summary>What the compose labels of the project's containers say: the working dir, and the bind-mount sources
    /// inside it (relative to it).</summary>
    public async Task<ProjectInfo> InspectProjectAsync(Node node, string project, CancellationToken ct)
    {
        var containers = await DockerRetry.RunAsync(async () =>
        {
            using var client = factory.Create(node, DockerClientFactory.QuickTimeout);
            return await client.Containers.ListContainersAsync(new ContainersListParameters
            {
                All = true,
                Filters = new Dictionary<string, IDictionary<string, bool>>
                {
                    ["label"] = new Dictionary<string, bool> { [$"com.docker.compose.project={project}"] = true },
                },
            }, ct);
        }, ct, log);
        if (containers.Count == 0) return new ProjectInfo(false, null, []);
        var workingDir = containers
            .Select(c => c.Labels is not null && c.Labels.TryGetValue("com.docker.compose.project.working_dir", out var d) ? d : null)
            .FirstOrDefault(d => !string.IsNullOrEmpty(d));
        var dirs = new List<string>();
        if (workingDir is not null)
        {
            var prefix = workingDir.TrimEnd('/') + "/";
            foreach (var mount in containers.SelectMany(c => c.Mounts ?? []))
            {
                if (mount.Type != "bind" || mount.Source is null || !mount.Source.StartsWith(prefix, StringComparison.Ordinal))
                    continue;
                var relative = mount.Source[prefix.Length..].TrimEnd('/');
                if (relative.Length > 0 && !dirs.Contains(relative)) dirs.Add(relative);
            }
        }
        return new ProjectInfo(true, workingDir, dirs);
    }

    private async Task RunAsync(Node node, Job job, string? tar, bool clean, DeployOptions o)
    {
        var ct = job.Cts.Token;
        var project = job.Project;
        var dir = $"{ProjectsDir}/{project}";
        try
        {
            if (!string.IsNullOrEmpty(o.Preface)) job.Line(o.Preface);

            job.Heading($"Project directory {dir} on {node.Name}");
            var prepare = new StringBuilder();
            if (o.RequireExistingCompose)
                prepare.Append($"cd '{dir}' 2>/dev/null && {{ {string.Join(" || ", ComposeFiles.Select(f => $"[ -f {f} ]"))}; }} || ")
                    .Append($"{{ echo 'No compose file in {dir}: deploy the stack first.'; exit 3; }}\n");
            prepare.Append($"mkdir -p '{dir}' && cd '{dir}' || exit 1\n");
            if (clean)
                prepare.Append("find . -mindepth 1 -maxdepth 1 -exec rm -rf {} + || exit 1\necho 'Emptied.'\n");
            prepare.Append("echo \"Ready: $(pwd)\"\n");
            await guest.RunAsync(node, "deploy", prepare.ToString(), "Preparing the project directory", ct,
                false, null, false, null, job.Append);

            if (tar is not null)
            {
                job.Heading("Copying the files");
                await guest.RunAsync(node, "deploy", $"cd '{dir}' && echo \"$(find . -type f | wc -l) files in $(pwd)\"",
                    "Copying the files", ct, false, null, false, (dir, tar), job.Append);
            }

            if (o.WindowsFolders is { Count: > 0 } folders)
            {
                job.Heading("Windows folders");
                await binds.EnsureAsync(node, folders, job.Line, ct);
            }

            var service = o.Service is null ? "" : $" '{o.Service}'";
            var compose = $"docker compose -p '{project}' $FILES $JD";
            var up = new StringBuilder($"cd '{dir}' || exit 1\n")
                .Append(HostAccess.OverrideScript(project, options.Value.HostIp)).Append('\n')
                .Append("[ -n \"$JD\" ] || echo 'No service needs it.'\n");
            if (o.Pull)
                up.Append($"printf '\\n=== %s\\n' \"{compose} pull{service}\"\n{compose} pull{service} || exit $?\n");
            up.Append($"printf '\\n=== %s\\n' \"{compose} up -d{service}\"\n{compose} up -d{service} || exit $?\n");
            job.Heading(HostAccess.Name);
            await guest.RunAsync(node, "deploy", up.ToString(), "docker compose", ct, false, null, false, null, job.Append);

            job.Heading("Done");
            job.Finish(null, false);
            log.LogInformation("Stack {Project} deployed on node {Node}", project, node.Name);
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            job.Heading("Cancelled");
            job.Finish("The deployment was cancelled.", true);
            log.LogInformation("Deploy of {Project} on node {Node} cancelled", project, node.Name);
        }
        catch (Exception ex)
        {
            job.Heading("Failed");
            job.Line(ex.Message);
            job.Finish(ex.Message, false);
            log.LogWarning("Deploy of {Project} on node {Node} failed: {Message}", project, node.Name, ex.Message);
        }
        finally
        {
            if (tar is not null) { try { File.Delete(tar); } catch { } }
        }
    }

    private sealed class Job(string project)
    {
        private readonly StringBuilder _log = new();
        private string? _error;
        private bool _finished, _cancelled;

        public string Project { get; } = project;
        public CancellationTokenSource Cts { get; } = new();
        public bool Running { get { lock (_log) return !_finished; } }

        public void Append(string text) { lock (_log) _log.Append(text); }

        public void Line(string text) { lock (_log) _log.Append(text).Append('\n'); }

        public void Heading(string title)
        {
            lock (_log)
            {
                if (_log.Length > 0 && _log[^1] != '\n') _log.Append('\n');
                if (_log.Length > 0) _log.Append('\n');
                _log.Append("=== ").Append(title).Append('\n');
            }
        }

        public void Finish(string? error, bool cancelled)
        {
            lock (_log) { _error = error; _cancelled = cancelled; _finished = true; }
        }

        public DeployJob Snapshot()
        {
            lock (_log) return new DeployJob(!_finished, _finished, _error, Project, _log.ToString(), _cancelled);
        }
    }
}
