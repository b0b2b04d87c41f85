using System.Text;
using Docker.DotNet;
using Docker.DotNet.Models;

namespace JellyDock.Services;

/// <summary>
/// Runs shell scripts on a node's own OS. There is no channel from Windows into a guest, so the node's Docker is the
/// way in: a helper container in the node's process and network namespaces enters the namespaces of the node's init
/// with nsenter, and the script runs there as root of the node. Also grows the node's root file system once its
/// virtual disk is bigger.
/// </summary>
public class GuestDiskService(DockerClientFactory factory, ILogger<GuestDiskService> log)
{
    private const string Image = "alpine";
    private const string Tag = "3.20";

    // The partition that holds / (setup-disk puts it last on the disk) is grown to the end of the disk, then the ext4
    // in it, while it is mounted. Hyper-V enlarges the disk under the running guest, so the kernel rereads its size first.
    private const string GrowScript = """
        DEV=$(awk '$2 == "/" && $1 ~ "^/dev/" { d = $1 } END { print d }' /proc/mounts)
        [ -n "$DEV" ] || { echo 'the root file system is not on a disk device'; exit 2; }
        DEV=$(readlink -f "$DEV")
        NAME=$(basename "$DEV")
        MISSING=
        for t in resize2fs growpart sfdisk partx; do command -v $t >/dev/null 2>&1 || MISSING=1; done
        if [ -n "$MISSING" ]; then
          apk add --no-cache e2fsprogs-extra cloud-utils-growpart sfdisk partx >/dev/null 2>&1 || { echo 'could not install resize2fs and growpart (no internet on the node?)'; exit 6; }
        fi
        if [ -f "/sys/class/block/$NAME/partition" ]; then
          DISK=$(basename "$(readlink -f "/sys/class/block/$NAME/..")")
          PART=$(cat "/sys/class/block/$NAME/partition")
        else
          DISK=$NAME
          PART=
        fi
        if [ -w "/sys/class/block/$DISK/device/rescan" ]; then echo 1 > "/sys/class/block/$DISK/device/rescan"; fi
        if [ -n "$PART" ]; then
          OUT=$(growpart "/dev/$DISK" "$PART" 2>&1) || case "$OUT" in
            *NOCHANGE*) ;;
            *) echo "growpart /dev/$DISK $PART: $OUT"; exit 4 ;;
          esac
        fi
        OUT=$(resize2fs "$DEV" 2>&1) || { echo "resize2fs $DEV: $OUT"; exit 5; }
        echo "File system on / ($DEV) is now $(df -h / | awk 'NR == 2 { print $2 }')."
        """;

    // elevated: the helper is privileged and reaches the node's devices (disks, the clock device); without it the
    // helper only has the capabilities to enter the node's namespaces, mount, load modules and install packages,
    // and may not open a device.
    // keepTask: the helper stays up after the script, so what the script started inside it (a daemon like chronyd)
    // keeps running until the next run under the same name replaces it; otherwise the helper is removed, and with it
    // anything the script left running.
    public Task<string> RunInGuestAsync(Node node, string name, string script, string title, CancellationToken ct,
        bool elevated = true, IList<string>? env = null, bool keepTask = false) =>
        RunAsync(node, name, script, title, ct, elevated, env, keepTask, null, null);

    public async Task<string> GrowRootAsync(Node node, CancellationToken ct)
    {
        var output = await RunInGuestAsync(node, "grow-root", GrowScript, "Growing the file system", ct);
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .LastOrDefault() ?? "File system grown.";
    }

    /// <summary>
    /// The work of <see cref="RunInGuestAsync"/>. A deploy also hands over files: <paramref name="upload"/> bind-mounts
    /// a directory of the node into the helper and unpacks the tar there before the script runs; the output goes to
    /// <paramref name="output"/> as it comes (and is then not repeated in the error).
    /// </summary>
    internal async Task<string> RunAsync(Node node, string name, string script, string title, CancellationToken ct,
        bool elevated, IList<string>? env, bool keepTask, (string Dir, string Tar)? upload, Action<string>? output)
    {
        var containerName = "jellydock-helper-" + name;
        using var client = factory.Create(node, TimeSpan.FromMinutes(30));
        var id = await DockerRetry.RunAsync(async () =>
        {
            await RemoveAsync(client, containerName); // a kept or left-over helper of the same name goes first
            await EnsureImageAsync(client, ct);
            return (await client.Containers.CreateContainerAsync(new CreateContainerParameters
            {
                Name = containerName,
                Image = $"{Image}:{Tag}",
                Cmd = new List<string> { "sleep", "infinity" },
                Env = env,
                Labels = new Dictionary<string, string> { ["jellydock.internal"] = "true", ["jellydock.helper"] = name },
                HostConfig = new HostConfig
                {
                    Privileged = elevated,
                    CapAdd = elevated ? null : new List<string> { "SYS_ADMIN", "SYS_PTRACE", "SYS_MODULE", "LINUX_IMMUTABLE", "SYSLOG" },
                    SecurityOpt = elevated ? null : new List<string> { "apparmor=unconfined", "seccomp=unconfined" },
                    PidMode = "host",
                    NetworkMode = "host",
                    Binds = upload is { } u ? new List<string> { $"{u.Dir}:{u.Dir}" } : null,
                },
            }, ct)).ID;
        }, ct, log);

        var completed = false;
        try
        {
            await client.Containers.StartContainerAsync(id, new ContainerStartParameters(), ct);
            if (upload is { } files)
            {
                await using var tar = File.OpenRead(files.Tar);
                await client.Containers.ExtractArchiveToContainerAsync(id,
                    new ContainerPathStatParameters { Path = files.Dir }, tar, ct);
            }

            var exec = await client.Exec.ExecCreateContainerAsync(id, new ContainerExecCreateParameters
            {
                AttachStdout = true,
                AttachStderr = true,
                Cmd = new List<string> { "nsenter", "-t", "1", "-m", "-u", "-i", "-n", "-p", "--", "sh", "-c", script },
            }, ct);
            var text = new StringBuilder();
            using (var stream = await client.Exec.StartAndAttachContainerExecAsync(exec.ID, false, ct))
            {
                var buffer = new byte[8192];
                var chars = new char[buffer.Length + 4];
                var decoders = new Dictionary<MultiplexedStream.TargetStream, Decoder>();
                while (true)
                {
                    var read = await stream.ReadOutputAsync(buffer, 0, buffer.Length, ct);
                    if (read.EOF) break;
                    if (!decoders.TryGetValue(read.Target, out var decoder))
                        decoders[read.Target] = decoder = Encoding.UTF8.GetDecoder();
                    var chunk = new string(chars, 0, decoder.GetChars(buffer, 0, read.Count, chars, 0));
                    text.Append(chunk);
                    output?.Invoke(chunk);
                }
            }
            var result = await client.Exec.InspectContainerExecAsync(exec.ID, ct);
            completed = true;
            if (result.ExitCode != 0)
                throw new InvalidOperationException(output is null
                    ? $"{title} failed on node {node.Name} (exit code {result.ExitCode}): {Tail(text.ToString())}"
                    : $"{title} failed on node {node.Name} (exit code {result.ExitCode})."); // the output went out already
            log.LogInformation("{Title} on node {Node}: done", title, node.Name);
            return text.ToString().Trim();
        }
        finally
        {
            if (!keepTask || !completed)
            {
                try { await RemoveAsync(client, containerName); }
                catch (Exception ex) { log.LogWarning("Helper {Helper} on node {Node} was not removed: {Message}", containerName, node.Name, ex.Message); }
            }
        }
    }

    private static string Tail(string output)
    {
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var tail = string.Join("\n", lines.TakeLast(10));
        return tail.Length == 0 ? "no output" : tail.Length > 2000 ? tail[^2000..] : tail;
    }

    // The helper image is pulled only when the node does not have it yet.
    private static async Task EnsureImageAsync(DockerClient client, CancellationToken ct)
    {
        try
        {
            await client.Images.InspectImageAsync($"{Image}:{Tag}", ct);
        }
        catch (DockerImageNotFoundException)
        {
            string? error = null;
            await client.Images.CreateImageAsync(new ImagesCreateParameters { FromImage = Image, Tag = Tag }, null,
                new InlineProgress<JSONMessage>(m => { if (!string.IsNullOrEmpty(m.ErrorMessage)) error = m.ErrorMessage; }), ct);
            if (error is not null)
                throw new InvalidOperationException($"Could not pull {Image}:{Tag}: {error}");
        }
    }

    private static async Task RemoveAsync(DockerClient client, string containerName)
    {
        try
        {
            await client.Containers.RemoveContainerAsync(containerName,
                new ContainerRemoveParameters { Force = true }, CancellationToken.None);
        }
        catch (DockerContainerNotFoundException)
        {
        }
    }
}
