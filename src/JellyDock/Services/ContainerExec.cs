using Docker.DotNet;
using Docker.DotNet.Models;

namespace JellyDock.Services;

/// <summary>Result of a one-shot command inside a container.</summary>
/// <param name="ExitCode">Exit code (0 = success).</param>
/// <param name="Stdout">Standard output.</param>
/// <param name="Stderr">Standard error output.</param>
public record ExecResult(long ExitCode, string Stdout, string Stderr);

/// <summary>Runs a one-shot command inside a container (non-interactive).</summary>
public static class ContainerExec
{
    /// <summary>
    /// Run <paramref name="cmd"/> in <paramref name="containerId"/>: create the
    /// exec, attach (without a TTY - the streams stay separable), read all the
    /// output until end and fetch the exit code. For a probe/repair script, not a
    /// full interactive shell session.
    /// </summary>
    public static async Task<ExecResult> RunAsync(DockerClient client, string containerId, string[] cmd,
        CancellationToken ct)
    {
        var exec = await client.Exec.ExecCreateContainerAsync(containerId, new ContainerExecCreateParameters
        {
            AttachStdout = true,
            AttachStderr = true,
            Cmd = cmd
        }, ct);
        using var stream = await client.Exec.StartAndAttachContainerExecAsync(exec.ID, tty: false, ct);
        var (stdout, stderr) = await stream.ReadOutputToEndAsync(ct);
        var info = await client.Exec.InspectContainerExecAsync(exec.ID, ct);
        return new ExecResult(info.ExitCode, stdout, stderr);
    }
}
