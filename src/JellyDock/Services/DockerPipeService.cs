using System.IO.Pipes;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>Serves the host's docker_engine pipe and relays every connection to the Docker API of the default
/// node (over TLS when it is secured), so a docker CLI on this machine works against it. When another program
/// (Docker Desktop) already serves the pipe, this service steps aside.</summary>
public class DockerPipeService(NodeStore nodes, TlsStore tls, IOptions<JellyDockOptions> options,
    ILogger<DockerPipeService> log) : BackgroundService
{
    private const string PipeName = "docker_engine";

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        NamedPipeServerStream pipe;
        try { pipe = Listen(PipeOptions.FirstPipeInstance); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log.LogInformation("The {Pipe} pipe is in use by another program, so JellyDock does not serve it: {Message}", PipeName, e.Message);
            return;
        }

        try
        {
            while (true)
            {
                try
                {
                    await pipe.WaitForConnectionAsync(ct);
                    // The next instance exists before this one is handed over, so the pipe name never lapses.
                    var next = Listen(PipeOptions.None);
                    _ = RelayAsync(pipe, ct);
                    pipe = next;
                }
                catch (IOException e)
                {
                    // A client that left before it was served: its instance is replaced.
                    log.LogDebug("Docker pipe connection dropped: {Message}", e.Message);
                    pipe.Dispose();
                    pipe = Listen(PipeOptions.None);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { log.LogWarning("The {Pipe} pipe stopped: {Message}", PipeName, e.Message); }
        finally { pipe.Dispose(); }
    }

    private static NamedPipeServerStream Listen(PipeOptions first) =>
        new(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | first);

    private async Task RelayAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        try
        {
            var opt = options.Value;
            var node = nodes.Find(opt.VmName) ?? throw new InvalidOperationException($"Node {opt.VmName} is not known.");
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(node.Ip, node.Secured ? DockerClientFactory.TlsPort : opt.DockerPort, ct);
            Stream api = tcp.GetStream();
            if (node.Secured)
            {
                var ssl = new SslStream(api, false, (s, c, ch, e) => tls.ValidateServer(s, c, ch, e, node.Ip));
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = node.Ip,
                    ClientCertificates = new X509CertificateCollection { tls.ClientCertificate }
                }, ct);
                api = ssl;
            }
            await using (api)
            {
                // A docker CLI closes its sending side once the request is out (attach, run, exec) and still reads
                // the answer: pass that half-close on and relay until the node closes.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await pipe.CopyToAsync(api, ct);
                        if (api is SslStream ssl) await ssl.ShutdownAsync();
                        tcp.Client.Shutdown(SocketShutdown.Send);
                    }
                    catch { /* the relay ended first */ }
                }, ct);
                await api.CopyToAsync(pipe, ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (IOException e) { log.LogDebug("Docker pipe connection ended: {Message}", e.Message); } // a client that left mid-answer
        catch (Exception e) { log.LogWarning("Docker pipe relay failed: {Message}", e.Message); }
        finally { await pipe.DisposeAsync(); }
    }
}
