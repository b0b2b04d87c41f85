using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>Securing a node failed; <see cref="Steps"/> holds the steps that ran, the failed one last.</summary>
public class SecureFailedException(string message, IReadOnlyList<string> steps) : InvalidOperationException(message)
{
    public IReadOnlyList<string> Steps { get; } = steps;
}

/// <summary>
/// Puts a node's Docker API behind TLS: a server certificate for the node's IP from the local CA (<see cref="TlsStore"/>),
/// installed in the node with the CA, Docker listening with <c>--tlsverify</c> on 2376 so only the client certificate
/// gets in, the plain port closed or kept, Docker restarted and checked over TLS. One node at a time.
/// </summary>
public class SecureNodeService(NodeStore nodes, TlsStore tls, DockerClientFactory factory, GuestDiskService guest,
    IOptions<JellyDockOptions> options, ILogger<SecureNodeService> log)
{
    private const string TlsDir = "/etc/docker/tls";
    private static readonly TimeSpan VerifyFor = TimeSpan.FromMinutes(2);

    private readonly SemaphoreSlim _gate = new(1, 1);

    public bool IsBusy => _gate.CurrentCount == 0;

    // The certificates come in base64 in the environment of the script.
    private const string InstallScript = """
set -e
D=/etc/docker/tls
mkdir -p $D
chmod 700 $D
echo "$JD_CA" | base64 -d > $D/ca.pem
echo "$JD_CERT" | base64 -d > $D/server.pem
( umask 077; echo "$JD_KEY" | base64 -d > $D/server-key.pem )
chmod 644 $D/ca.pem $D/server.pem
echo "CA and server certificate in $D"
""";

    // Alpine's Docker service takes its flags from DOCKER_OPTS. dockerd serves TLS on every TCP address it listens on,
    // so a plain port that stays open is a relay to the local socket, started after Docker and at boot.
    private const string ConfigureScript = """
set -e
F=/etc/conf.d/docker
R=/etc/local.d/15-jellydock-plain.start
[ -f $F ] || { echo "$F not found: Docker on this node is not Alpine's docker service"; exit 1; }
sed -i '/^DOCKER_OPTS/d' $F
echo "DOCKER_OPTS=\"-H unix:///var/run/docker.sock -H tcp://$JD_IP:2376 --tlsverify --tlscacert=/etc/docker/tls/ca.pem --tlscert=/etc/docker/tls/server.pem --tlskey=/etc/docker/tls/server-key.pem\"" >> $F
echo "Docker listens with --tlsverify on $JD_IP:2376"
if [ "$JD_KEEP_PLAIN" = 1 ]; then
  command -v socat >/dev/null || apk add --no-cache socat >/dev/null
  mkdir -p /etc/local.d
  cat > $R <<EOF
#!/bin/sh
# Plain Docker API on $JD_IP:$JD_PORT next to TLS on 2376, relayed to the local socket.
[ -f /run/jellydock-plain.pid ] && kill \$(cat /run/jellydock-plain.pid) 2>/dev/null
socat TCP-LISTEN:$JD_PORT,bind=$JD_IP,fork,reuseaddr UNIX-CONNECT:/var/run/docker.sock </dev/null >/dev/null 2>&1 &
echo \$! > /run/jellydock-plain.pid
EOF
  chmod +x $R
  rc-update add local default >/dev/null 2>&1 || true
  echo "plain port $JD_PORT stays open"
else
  if [ -f /run/jellydock-plain.pid ]; then kill $(cat /run/jellydock-plain.pid) 2>/dev/null || true; fi
  rm -f $R /run/jellydock-plain.pid
  echo "plain port $JD_PORT closed"
fi
""";

    // The helper runs on the very Docker it restarts, and is removed with everything in its cgroup: the restart runs
    // detached, moved out of that cgroup, a few seconds after the script has answered.
    private const string RestartScript = """
set -e
command -v rc-service >/dev/null || { echo "rc-service not found: Docker on this node is not an OpenRC service"; exit 1; }
cat > /tmp/jellydock-restart.sh <<'EOF'
sleep 5
rc-service docker restart
if [ -x /etc/local.d/15-jellydock-plain.start ]; then /etc/local.d/15-jellydock-plain.start; fi
EOF
for c in /sys/fs/cgroup/cgroup.procs /sys/fs/cgroup/*/cgroup.procs; do echo $$ > "$c" 2>/dev/null || true; done
setsid sh /tmp/jellydock-restart.sh > /var/log/jellydock-restart.log 2>&1 < /dev/null &
echo "Docker restarts in a few seconds"
""";

    /// <summary>Secures the node's Docker API and stores it as secured; with <paramref name="closePlain"/> the plain port
    /// is closed.</summary>
    public async Task<IReadOnlyList<string>> SecureAsync(Node node, bool closePlain, CancellationToken ct)
    {
        if (!_gate.Wait(0))
            throw new InvalidOperationException("A node's Docker API is being secured right now; try again when that has finished.");
        try
        {
            var steps = new List<string>();
            var port = options.Value.DockerPort;
            var (certPem, keyPem) = await Step(steps, $"Issuing the server certificate for {node.Ip}",
                () => Task.FromResult(tls.IssueServerCertificate(node.Ip)), _ => "done");
            await InstallAsync(node, certPem, keyPem, steps, ct);
            await Step(steps, "Configuring Docker for TLS", () => guest.RunInGuestAsync(node, "tls", Lf(ConfigureScript),
                "Configuring Docker for TLS", ct, elevated: false, env: [
                    $"JD_IP={node.Ip}",
                    $"JD_PORT={port}",
                    $"JD_KEEP_PLAIN={(closePlain ? 0 : 1)}",
                ]), LastLine);
            await RestartAndVerifyAsync(node, certPem, steps, ct);

            nodes.Upsert(node with { Secured = true, PlainClosed = closePlain });
            steps.Add(closePlain
                ? $"Node {node.Name} is secured; its plain port {port} is closed."
                : $"Node {node.Name} is secured; its plain port {port} stays open.");
            log.LogInformation("Docker API of node {Node} secured (plain port closed: {Closed})", node.Name, closePlain);
            return steps;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Issues a new server certificate for a secured node, installs it, restarts Docker and checks it.</summary>
    public async Task<IReadOnlyList<string>> RenewAsync(Node node, CancellationToken ct)
    {
        if (!node.Secured)
            throw new InvalidOperationException($"The Docker API of node {node.Name} is not secured yet.");
        if (!_gate.Wait(0))
            throw new InvalidOperationException("A node's Docker API is being secured right now; try again when that has finished.");
        try
        {
            var steps = new List<string>();
            var (certPem, keyPem) = await Step(steps, $"Issuing a new server certificate for {node.Ip}",
                () => Task.FromResult(tls.IssueServerCertificate(node.Ip)), _ => "done");
            await Step(steps, "Checking the client certificate", () =>
            {
                tls.RenewClientIfDue(30);
                return Task.FromResult(tls.ClientNotAfter);
            }, until => $"valid until {until:yyyy-MM-dd}");
            await InstallAsync(node, certPem, keyPem, steps, ct);
            await RestartAndVerifyAsync(node, certPem, steps, ct);
            log.LogInformation("Server certificate of node {Node} renewed", node.Name);
            return steps;
        }
        finally
        {
            _gate.Release();
        }
    }

    private Task InstallAsync(Node node, string certPem, string keyPem, List<string> steps, CancellationToken ct) =>
        Step(steps, $"Installing the certificates in {TlsDir}", () => guest.RunInGuestAsync(node, "tls", Lf(InstallScript),
            "Installing the TLS certificates", ct, elevated: false, env: [
                $"JD_CA={Base64(tls.CaPem())}",
                $"JD_CERT={Base64(certPem)}",
                $"JD_KEY={Base64(keyPem)}",
            ]), LastLine);

    private async Task RestartAndVerifyAsync(Node node, string certPem, List<string> steps, CancellationToken ct)
    {
        await Step(steps, "Restarting Docker", () => guest.RunInGuestAsync(node, "tls", Lf(RestartScript),
            "Restarting Docker", ct, elevated: false), LastLine);

        using var issued = X509Certificate2.CreateFromPem(certPem);
        var notAfter = issued.NotAfter.ToUniversalTime();
        await Step(steps, $"Connecting to {node.Ip}:{DockerClientFactory.TlsPort} with the client certificate", async () =>
        {
            // Until Docker has restarted the old one answers (or none): wait for the new certificate, then ask Docker.
            var deadline = DateTime.UtcNow + VerifyFor;
            Exception? last = null;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(3), ct);
                if (await tls.ReadServerExpiryAsync(node.Ip, DockerClientFactory.TlsPort, ct) != notAfter) continue;
                try
                {
                    using var client = factory.Create(node with { Secured = true }, DockerClientFactory.QuickTimeout);
                    return (await client.System.GetVersionAsync(ct)).Version;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested) { last = ex; }
            }
            throw new TimeoutException(last is null
                ? $"Docker did not answer with the new certificate within {VerifyFor.TotalMinutes:0} minutes."
                : $"Docker did not accept the client certificate: {last.Message}");
        }, version => $"Docker {version} answers over TLS");
    }

    /// <summary>Runs one step and adds its line; a failure adds the failed line and ends in <see cref="SecureFailedException"/>.</summary>
    private static async Task<T> Step<T>(List<string> steps, string title, Func<Task<T>> run, Func<T, string> describe)
    {
        T result;
        try
        {
            result = await run();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            steps.Add($"{title}: FAILED: {ex.Message}");
            throw new SecureFailedException($"{title} failed: {ex.Message}", steps);
        }
        steps.Add($"{title}: {describe(result)}");
        return result;
    }

    private static string LastLine(string output) =>
        output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "done";

    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    // Shell scripts want LF line ends, whatever the source file has.
    private static string Lf(string script) => script.Replace("\r\n", "\n");
}
