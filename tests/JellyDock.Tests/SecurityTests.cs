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
    // The node's "OS" here is this machine's: what the steps put in /etc/docker/tls lands in its /etc.
    private const string NodeTls = "/etc/docker/tls";

    [Fact]
    public async Task SecureRunsItsStepsUntilAlpinesToolsAreNeeded()
    {
        var node = service.Node;
        var url = $"/api/nodes/{node.Name}/security";
        var status = await service.Admin.GetFromJsonAsync<JsonElement>(url);
        Assert.False(status.GetProperty("secured").GetBoolean());
        Assert.Equal(JsonValueKind.Null, status.GetProperty("serverNotAfter").ValueKind);

        var wasThere = Directory.Exists(NodeTls);
        try
        {
            var r = await service.Admin.PostAsync(url, null);
            Assert.Equal(HttpStatusCode.BadGateway, r.StatusCode);
            var steps = (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("steps").EnumerateArray().Select(s => s.GetString()!).ToArray();
            Assert.Equal(3, steps.Length);
            Assert.Equal($"Issuing the server certificate for {node.Ip}: done", steps[0]);
            Assert.Equal($"Installing the certificates in {NodeTls}: CA and server certificate in {NodeTls}", steps[1]);
            Assert.StartsWith("Configuring Docker for TLS: FAILED: ", steps[2]);
            Assert.Contains("not Alpine's docker service", steps[2]);

            // What went into the node: the CA, and a server certificate of that CA for the node's IP.
            var tls = service.Services.GetRequiredService<TlsStore>();
            Assert.Equal(tls.CaPem(), File.ReadAllText(Path.Combine(NodeTls, "ca.pem")));
            using var pushed = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(NodeTls, "server.pem")));
            Assert.True(tls.ValidateServer(this, pushed, null, SslPolicyErrors.None, node.Ip));
        }
        finally
        {
            if (!wasThere && Directory.Exists(NodeTls)) Directory.Delete(NodeTls, true);
        }

        // Still plain on 2375 and stored unsecured; so renewing is refused.
        Assert.False(service.Node.Secured);
        Assert.Equal(HttpStatusCode.OK, (await service.Admin.GetAsync($"/api/nodes/{node.Name}/containers")).StatusCode);
        Assert.False((await service.Admin.GetFromJsonAsync<JsonElement>(url)).GetProperty("inProgress").GetBoolean());
        Assert.Equal(HttpStatusCode.Conflict, (await service.Admin.PostAsync(url + "/renew", null)).StatusCode);
    }

    [Fact]
    public void ValidateServerTakesOnlyItsOwnCertificateForTheIp()
    {
        var dirs = new[] { Directory.CreateTempSubdirectory("tsec-").FullName, Directory.CreateTempSubdirectory("tsec-").FullName };
        try
        {
            var tls = new TlsStore(Options.Create(new JellyDockOptions { VmPath = dirs[0] }));
            var foreignCa = new TlsStore(Options.Create(new JellyDockOptions { VmPath = dirs[1] }));
            using var issued = X509Certificate2.CreateFromPem(tls.IssueServerCertificate("10.77.0.2").certPem);
            using var foreign = X509Certificate2.CreateFromPem(foreignCa.IssueServerCertificate("10.77.0.2").certPem);

            Assert.True(tls.ValidateServer(this, issued, null, SslPolicyErrors.None, "10.77.0.2"));
            Assert.True(tls.ValidateServer(this, issued, null, SslPolicyErrors.None));
            Assert.False(tls.ValidateServer(this, issued, null, SslPolicyErrors.None, "10.77.0.3"));
            Assert.False(tls.ValidateServer(this, foreign, null, SslPolicyErrors.None, "10.77.0.2"));
            Assert.False(tls.ValidateServer(this, tls.ClientCertificate, null, SslPolicyErrors.None, "10.77.0.2"));
            Assert.False(tls.ValidateServer(this, null, null, SslPolicyErrors.None));
        }
        finally
        {
            foreach (var d in dirs) Directory.Delete(d, true);
        }
    }
}
