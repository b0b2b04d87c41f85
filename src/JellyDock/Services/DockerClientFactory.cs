using System.Net.Security;
using Docker.DotNet;
using Docker.DotNet.X509;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>Docker API clients for a node: plain on DockerPort, or TLS on 2376 with the client certificate once the node is secured.</summary>
public class DockerClientFactory(IOptions<JellyDockOptions> options, TlsStore tls)
{
    public const int TlsPort = 2376;

    /// <summary>For calls that must not hold up a page when a node does not answer.</summary>
    public static readonly TimeSpan QuickTimeout = TimeSpan.FromSeconds(5);

    private bool Validate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate? certificate,
        System.Security.Cryptography.X509Certificates.X509Chain? chain, SslPolicyErrors errors, Node node) =>
        tls.ValidateServer(sender, certificate, chain, errors, node.Ip);

    public DockerClient Create(Node node, TimeSpan? timeout = null)
    {
        if (!node.Secured)
            return new DockerClientConfiguration(new Uri($"http://{node.Ip}:{options.Value.DockerPort}"),
                defaultTimeout: timeout ?? default).CreateClient();

        var credentials = new CertificateCredentials(tls.ClientCertificate)
        {
            ServerCertificateValidationCallback = (s, c, ch, e) => Validate(s, c, ch, e, node)
        };
        return new DockerClientConfiguration(new Uri($"https://{node.Ip}:{TlsPort}"), credentials,
            timeout ?? default).CreateClient();
    }

    /// <summary>A plain HTTP client for raw API calls, with the same transport as <see cref="Create"/>.</summary>
    public (HttpClient Client, string BaseUrl) CreateHttp(Node node, TimeSpan timeout)
    {
        if (!node.Secured)
            return (new HttpClient { Timeout = timeout }, $"http://{node.Ip}:{options.Value.DockerPort}");

        var handler = new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                ClientCertificates = new() { tls.ClientCertificate },
                RemoteCertificateValidationCallback = (s, c, ch, e) => Validate(s, c, ch, e, node)
            }
        };
        return (new HttpClient(handler) { Timeout = timeout }, $"https://{node.Ip}:{TlsPort}");
    }
}
