/*
 * Tests securing a node's Docker daemon with TLS end to end, and the check the program applies to
 * a node's server certificate. The end-to-end test posts to the node's security endpoint and reads
 * the returned step messages through Steps. It then checks the stored status, the program's own
 * Docker client and the plain port 2375 from outside. MakePlainAsync undoes it all in the node's
 * OS and in NodeStore, and waits until Docker answers again, so later tests in the shared
 * collection find the node as before. The certificate test uses two TlsStore instances on separate
 * temporary folders, so one issues certificates the other must reject.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using JellyDock.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace JellyDock.Tests;

[Collection("service")]
public class SecurityTests(ServiceFixture service)
{
    [Fact]
    public async Task SecureKeepsOrClosesThePlainPortAndRenews()
    {
        var node = service.Node;
        var url = $"/api/nodes/{node.Name}/security";
        var status = await service.Admin.GetFromJsonAsync<JsonElement>(url);
        Assert.False(status.GetProperty("secured").GetBoolean());
        // The node starts unsecured, with no server certificate expiry reported.
        Assert.Equal(JsonValueKind.Null, status.GetProperty("serverNotAfter").ValueKind);
        // The 5 s timeout makes the request to the closed port fail quickly instead of hanging.
        using var plain = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var plainVersion = $"http://{node.Ip}:2375/version";
        try
        {
            // closePlain=false gives six steps; the fifth, at index 4, is the TLS connection on
            // 2376 that uses the client certificate.
            var steps = await Steps(await service.Admin.PostAsync(url + "?closePlain=false", null));
            Assert.Equal(6, steps.Length);
            Assert.StartsWith($"Connecting to {node.Ip}:2376 with the client certificate: Docker ", steps[4]);
            Assert.EndsWith("answers over TLS", steps[4]);
            Assert.Equal($"Node {node.Name} is secured; its plain port 2375 stays open.", steps[5]);
            status = await service.Admin.GetFromJsonAsync<JsonElement>(url);
            Assert.True(status.GetProperty("secured").GetBoolean());
            Assert.False(status.GetProperty("plainClosed").GetBoolean());
            // Both the server and the client certificate must stay valid for more than a year from
            // now.
            Assert.True(status.GetProperty("serverNotAfter").GetDateTime() > DateTime.UtcNow.AddYears(1));
            Assert.True(status.GetProperty("clientNotAfter").GetDateTime() > DateTime.UtcNow.AddYears(1));
            // The program's client goes over TLS on 2376 with the client certificate; the plain port still answers.
            Assert.Equal(DockerClientFactory.TlsPort, service.Docker().Configuration.EndpointBaseUri.Port);
            Assert.NotNull(await service.Docker().Containers.ListContainersAsync(new()));
            Assert.Equal(HttpStatusCode.OK, (await service.Admin.GetAsync($"/api/nodes/{node.Name}/containers")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await plain.GetAsync(plainVersion)).StatusCode);

            // Renewal runs five steps and again ends with Docker answering over TLS.
            steps = await Steps(await service.Admin.PostAsync(url + "/renew", null));
            Assert.Equal(5, steps.Length);
            Assert.EndsWith("answers over TLS", steps[4]);

            // Securing again with closePlain=true reports the closed port in the third step; after
            // that a plain request throws, while the program still reaches the node over TLS.
            steps = await Steps(await service.Admin.PostAsync(url + "?closePlain=true", null));
            Assert.Equal("Configuring Docker for TLS: plain port 2375 closed", steps[2]);
            Assert.True((await service.Admin.GetFromJsonAsync<JsonElement>(url)).GetProperty("plainClosed").GetBoolean());
            await Assert.ThrowsAsync<HttpRequestException>(() => plain.GetAsync(plainVersion));
            Assert.Equal(HttpStatusCode.OK, (await service.Admin.GetAsync($"/api/nodes/{node.Name}/containers")).StatusCode);
        }
        finally
        {
            // The restore runs even after a failed assertion, so the rest of the collection gets a
            // plain node.
            await MakePlainAsync();
        }
        // Checked after the restore: the plain port answers again.
        Assert.Equal(HttpStatusCode.OK, (await plain.GetAsync(plainVersion)).StatusCode);
    }

    // Every step done, the answer 200.
    private static async Task<string[]> Steps(HttpResponseMessage r)
    {
        // The body is read before the status check so that a failure message shows the JSON, and
        // any step containing "FAILED" fails the test.
        var body = await r.Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(r.StatusCode == HttpStatusCode.OK, body.ToString());
        var steps = body.GetProperty("steps").EnumerateArray().Select(s => s.GetString()!).ToArray();
        Assert.DoesNotContain(steps, s => s.Contains("FAILED"));
        return steps;
    }

    // Leaves the node as the suite found it: Docker plain on 2375 with no DOCKER_OPTS, no relay, no certificates, and
    // the node stored unsecured. Done in the node's OS through its init (stubs/node), as a helper would.
    private async Task MakePlainAsync()
    {
        // Removes the DOCKER_OPTS line, kills the relay if its pid file exists, deletes the TLS
        // folder, the relay's start script and its pid file, then restarts Docker.
        const string script = """
            sed -i '/^DOCKER_OPTS/d' /etc/conf.d/docker
            [ -f /run/jellydock-plain.pid ] && kill $(cat /run/jellydock-plain.pid)
            rm -rf /etc/docker/tls /etc/local.d/15-jellydock-plain.start /run/jellydock-plain.pid
            rc-service docker restart
            """;
        // nsenter enters the mount and PID namespaces of the child of the process named in
        // /run/jdnode.pid, and the script travels as $0 of the outer sh so its own quoting
        // survives.
        using var p = Process.Start("sh", ["-c", "nsenter -t $(pgrep -P $(cat /run/jdnode.pid)) -m -p -- sh -c \"$0\"", script])!;
        await p.WaitForExitAsync();
        Assert.Equal(0, p.ExitCode);
        var nodes = service.Services.GetRequiredService<NodeStore>();
        // The first stored node is written back with both flags cleared, so the program connects
        // to it over the plain port again.
        nodes.Upsert(nodes.All()[0] with { Secured = false, PlainClosed = false });
        // Pings up to 61 times, a second apart; once i reaches 60 the exception filter no longer
        // matches and the last failure fails the test.
        for (var i = 0; ; i++)
        {
            try { await service.Docker().System.PingAsync(); return; }
            catch (Exception) when (i < 60) { await Task.Delay(1000); }
        }
    }

    [Fact]
    public void ValidateServerTakesOnlyItsOwnCertificateForTheIp()
    {
        var dirs = new[] { Directory.CreateTempSubdirectory("tsec-").FullName, Directory.CreateTempSubdirectory("tsec-").FullName };
        try
        {
            var tls = new TlsStore(Options.Create(new JellyDockOptions { VmPath = dirs[0] }));
            var foreignCa = new TlsStore(Options.Create(new JellyDockOptions { VmPath = dirs[1] }));
            // Each store issues a server certificate for the same IP, 10.77.0.2.
            using var issued = X509Certificate2.CreateFromPem(tls.IssueServerCertificate("10.77.0.2").certPem);
            using var foreign = X509Certificate2.CreateFromPem(foreignCa.IssueServerCertificate("10.77.0.2").certPem);

            // Only its own certificate passes: for the matching IP, or when no IP is given.
            // Another IP, the other store's certificate, the client certificate and a missing
            // certificate are all refused.
            Assert.True(tls.ValidateServer(this, issued, null, SslPolicyErrors.None, "10.77.0.2"));
            Assert.True(tls.ValidateServer(this, issued, null, SslPolicyErrors.None));
            Assert.False(tls.ValidateServer(this, issued, null, SslPolicyErrors.None, "10.77.0.3"));
            Assert.False(tls.ValidateServer(this, foreign, null, SslPolicyErrors.None, "10.77.0.2"));
            Assert.False(tls.ValidateServer(this, tls.ClientCertificate, null, SslPolicyErrors.None, "10.77.0.2"));
            Assert.False(tls.ValidateServer(this, null, null, SslPolicyErrors.None));
        }
        finally
        {
            // Deletes both folders with their contents, including everything the two stores wrote
            // there.
            foreach (var d in dirs) Directory.Delete(d, true);
        }
    }
}
