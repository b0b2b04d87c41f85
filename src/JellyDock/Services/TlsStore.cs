/*
 * Keeps a file-based certificate authority under the `tls` folder of VmPath. Ca lazily loads or
 * creates the CA and caches it, and Issue signs leaf certificates with it. Server certificates are
 * handed back as PEM, while the single client certificate is written to disk and cached. `_lock`
 * guards both caches, and because C# `lock` is reentrant the nested calls into Ca and
 * ClientCertificate cannot deadlock. ValidateServer checks a peer's chain against ca.pem and,
 * optionally, its IP SAN entry.
 */
using System.Formats.Asn1;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Options;

namespace JellyDock.Services;

/// <summary>
/// Local PKI for node TLS. One CA (ca.pem); every node gets a server certificate
/// for its IP, and a single client certificate (client.pem) is shared by every node.
/// </summary>
public class TlsStore
{
    private readonly IOptions<JellyDockOptions> _options;
    private readonly object _lock = new();
    private X509Certificate2? _ca;
    private X509Certificate2? _client;

    public TlsStore(IOptions<JellyDockOptions> options) => _options = options;

    /// <summary>
    /// The path is recomputed from the options on every access.
    /// </summary>
    public string Dir => Path.Combine(_options.Value.VmPath, "tls");
    private string P(string name) => Path.Combine(Dir, name);

    /// <summary>
    /// Each certificate gets 16 random bytes as its serial, so issued certificates are unlikely to
    /// share one.
    /// </summary>
    private static byte[] Serial() => RandomNumberGenerator.GetBytes(16);

    /// <summary>The CA (holds its private key; stays on this machine).</summary>
    private X509Certificate2 Ca()
    {
        lock (_lock)
        {
            if (_ca != null) return _ca;
            SecureFiles.CreateRestricted(Dir);
            // The CA is loaded only when both files exist. If either is missing, a new CA
            // overwrites them, and certificates issued under the old CA no longer chain to ca.pem.
            if (File.Exists(P("ca.pem")) && File.Exists(P("ca-key.pem")))
                return _ca = X509Certificate2.CreateFromPem(File.ReadAllText(P("ca.pem")), File.ReadAllText(P("ca-key.pem")));

            using var key = RSA.Create(3072);
            var req = new CertificateRequest("CN=JellyDock Docker CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with path length 0, so it can sign end-entity
            // certificates but no intermediate CAs.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            // Validity starts one day in the past, so a peer whose clock is slightly behind still
            // accepts the certificate.
            var ca = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllText(P("ca.pem"), ca.ExportCertificatePem());
            File.WriteAllText(P("ca-key.pem"), key.ExportPkcs8PrivateKeyPem());
            return _ca = X509Certificate2.CreateFromPem(ca.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
        }
    }

    public string CaPem()
    {
        // Calling Ca first guarantees that ca.pem exists before it is read.
        Ca();
        return File.ReadAllText(P("ca.pem"));
    }

    /// <summary>
    /// Mints a non-CA 2048-bit leaf certificate whose extended key usage is the given OID. A SAN of
    /// the IP plus "localhost" is added only when `ip` is non-null, and the key is returned as PEM
    /// rather than stored here.
    /// </summary>
    private (string pem, string keyPem) Issue(string subject, string oid, string usageName, IPAddress? ip, int years)
    {
        using var key = RSA.Create(2048);
        var req = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new(oid, usageName) }, false));
        if (ip != null)
        {
            var san = new SubjectAlternativeNameBuilder();
            san.AddIpAddress(ip);
            san.AddDnsName("localhost");
            req.CertificateExtensions.Add(san.Build());
        }
        // Ca takes `_lock`, which the ClientCertificate getter may already hold; reentrancy makes
        // this safe.
        using var cert = req.Create(Ca(),
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(years), Serial());
        return (cert.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>Server certificate + key for a node, bound to its IP.</summary>
    public (string certPem, string keyPem) IssueServerCertificate(string nodeIp)
        => Issue($"CN={nodeIp}", "1.3.6.1.5.5.7.3.1", "Server Authentication", IPAddress.Parse(nodeIp), 5);

    /// <summary>The shared home client certificate, minted on first use.</summary>
    public X509Certificate2 ClientCertificate
    {
        get
        {
            lock (_lock)
            {
                if (_client != null) return _client;
                Ca();
                // Reissued only when either file is missing; an existing pair is reused whatever
                // its expiry.
                if (!File.Exists(P("client.pem")) || !File.Exists(P("client-key.pem")))
                {
                    var (pem, key) = Issue("CN=JellyDock", "1.3.6.1.5.5.7.3.2", "Client Authentication", null, 5);
                    File.WriteAllText(P("client.pem"), pem);
                    File.WriteAllText(P("client-key.pem"), key);
                }
                using var cert = X509Certificate2.CreateFromPem(File.ReadAllText(P("client.pem")), File.ReadAllText(P("client-key.pem")));
                // Schannel (Windows) wants a PFX.
                return _client = new X509Certificate2(cert.Export(X509ContentType.Pfx));
            }
        }
    }

    /// <summary>Client certificate expiry (UTC).</summary>
    public DateTime ClientNotAfter => ClientCertificate.NotAfter.ToUniversalTime();

    /// <summary>
    /// Reissues the home client certificate once it is within <paramref name="days"/> of expiry.
    /// </summary>
    public void RenewClientIfDue(int days)
    {
        // Worked example: with days = 30 and a NotAfter 20 days out, the check fails, so the files
        // are deleted, the cache is cleared and a fresh certificate is minted.
        lock (_lock)
        {
            if (ClientCertificate.NotAfter.ToUniversalTime() > DateTime.UtcNow.AddDays(days)) return;
            File.Delete(P("client.pem"));
            File.Delete(P("client-key.pem"));
            _client = null;
            // The discarded read forces the getter to regenerate and cache the new certificate
            // now, inside the same lock.
            _ = ClientCertificate;
        }
    }

    /// <summary>Server certificate expiry as seen by a TLS handshake, or null when unreachable.</summary>
    public async Task<DateTime?> ReadServerExpiryAsync(string ip, int port, CancellationToken ct)
    {
        // Any failure returns null, including a connect or handshake exceeding the 5-second cap.
        // The client certificate is presented in case the node requires one.
        try
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
            t.CancelAfter(TimeSpan.FromSeconds(5));
            await tcp.ConnectAsync(ip, port, t.Token);
            DateTime? end = null;
            using var ssl = new SslStream(tcp.GetStream(), false,
                (_, cert, _, _) =>
                {
                    if (cert != null) end = new X509Certificate2(cert).NotAfter.ToUniversalTime();
                    // The callback accepts any certificate because it only records the expiry.
                    return true;
                });
            await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
            {
                TargetHost = ip,
                ClientCertificates = new X509CertificateCollection { ClientCertificate }
            }, t.Token);
            return end;
        }
        catch { return null; }
    }

    /// <summary>Validates a server certificate against this CA and, optionally, the node IP.</summary>
    public bool ValidateServer(object sender, X509Certificate? certificate, X509Chain? chain,
        SslPolicyErrors errors, string? expectedIp = null)
    {
        // The `errors` and `chain` arguments are not consulted. Trust is decided by a fresh chain
        // rooted only at ca.pem, with revocation not checked.
        if (certificate == null) return false;
        using var ca = X509Certificate2.CreateFromPem(CaPem());
        using var policy = new X509Chain();
        policy.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        policy.ChainPolicy.CustomTrustStore.Add(ca);
        policy.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        using var cert = new X509Certificate2(certificate);
        if (!policy.Build(cert)) return false;
        // A null `expectedIp` skips the IP check, and an unparseable one rejects the certificate.
        return expectedIp == null || (IPAddress.TryParse(expectedIp, out var ip) && HasIpAddress(cert, ip));
    }

    private static bool HasIpAddress(X509Certificate2 cert, IPAddress ip)
    {
        // Reads the SAN extension as a DER sequence of GeneralNames, where context tag [7] is an
        // iPAddress octet string. Other name kinds are skipped, and malformed encoding yields
        // false.
        var ext = cert.Extensions["2.5.29.17"]; // subjectAltName
        if (ext == null) return false;
        try
        {
            var names = new AsnReader(ext.RawData, AsnEncodingRules.DER).ReadSequence();
            while (names.HasData)
            {
                var tag = names.PeekTag();
                if (tag.TagClass == TagClass.ContextSpecific && tag.TagValue == 7) // iPAddress
                {
                    // Raw bytes become an address, for example 4 bytes for an IPv4 SAN, and are
                    // compared with the expected address, so the address family must match as
                    // well.
                    if (new IPAddress(names.ReadOctetString(tag)).Equals(ip)) return true;
                }
                else names.ReadEncodedValue();
            }
        }
        catch (AsnContentException) { }
        return false;
    }
}
