/*
 * Runs the real server on Kestrel and checks how agent calls are identified: by the client
 * certificate on the agent TLS port, or by a certificate forwarded in a header on the plain port.
 * AgentTlsHost enrolls one agent through the platform CA on first use and keeps its certificate,
 * with key, for every test. Client starts the server and builds a handler that accepts any server
 * certificate and presents a client certificate when one is given.
 */
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Host;

/// <summary>The real server on Kestrel, so the agent TLS port and its client certificates are real.</summary>
public sealed class AgentTlsHost : AlreLioHostFactory
{
    /// <summary>
    /// Lazy over a Task means the first caller starts EnrollAsync and every later caller awaits
    /// that same enrollment.
    /// </summary>
    private readonly Lazy<Task<X509Certificate2>> _agentCertificate;

    public AgentTlsHost()
    {
        // Kestrel is chosen in the constructor, before any client starts the server.
        UseKestrel();
        _agentCertificate = new(EnrollAsync);
    }

    /// <summary>The client certificate (with its key) of an agent enrolled through the platform CA.</summary>
    public Task<X509Certificate2> AgentCertificateAsync() => _agentCertificate.Value;

    public HttpClient Client(bool tls, X509Certificate2? clientCertificate = null)
    {
        StartServer();
        var handler = new SocketsHttpHandler();
        // Any server certificate is accepted, so the connection does not depend on the machine
        // trusting the host's certificate.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        if (clientCertificate is not null)
        {
            // The certificate is offered whenever the server asks the client for one.
            handler.SslOptions.LocalCertificateSelectionCallback = (_, _, _, _, _) => clientCertificate;
        }

        return new HttpClient(handler)
        {
            BaseAddress = new Uri(tls ? $"https://127.0.0.1:{AgentTlsPort}" : $"http://127.0.0.1:{Port}"),
        };
    }

    private async Task<X509Certificate2> EnrollAsync()
    {
        StartServer();
        var agents = Services.GetRequiredService<IAgentMutationService>();
        // A fresh Guid in the name keeps each host's agent unique.
        var agent = await agents.AddAsync("tls-" + Guid.NewGuid().ToString("N"), null);
        var token = await agents.IssueEnrollmentTokenAsync(agent.Id);
        using var key = RSA.Create(2048);
        // The CSR carries CN set to the agent's name and is signed with SHA-256 and PKCS#1 padding
        // by the new RSA key.
        var csr = new CertificateRequest("CN=" + agent.Name, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSigningRequestPem();
        var enrolled = await Services.GetRequiredService<IClientEnrollmentService>().EnrollAsync(new ClientEnrollmentCommand
        {
            EnrollmentToken = token,
            CsrPem = csr,
            CustodyProfile = AgentIdentityCustodyProfileKind.SoftwareSealed,
        });
        // CopyWithPrivateKey returns a new certificate holding the key that signed the CSR.
        using var certificate = X509Certificate2.CreateFromPem(enrolled.ClientCertificatePem).CopyWithPrivateKey(key);
        // Exporting and reloading as PKCS#12 gives a certificate that owns its key material, apart
        // from key and certificate, which are disposed on return.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
    }
}

public sealed class AgentTlsTests(AgentTlsHost host) : IClassFixture<AgentTlsHost>
{
    private const string AgentRoute = "/v1/api/clients/me/cloud";

    [Fact]
    public async Task An_agent_call_on_the_TLS_port_is_identified_by_its_certificate_and_refused_without_one()
    {
        var certificate = await host.AgentCertificateAsync();
        using var withCertificate = host.Client(tls: true, certificate);
        using var without = host.Client(tls: true);

        var identified = await withCertificate.GetAsync(AgentRoute);
        var refused = await without.GetAsync(AgentRoute);

        Assert.Equal(HttpStatusCode.OK, identified.StatusCode);
        // The body of the identified call reports the agent's cloud setting as disabled.
        Assert.Contains("\"enabled\":false", await identified.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
    }

    [Theory]
    [InlineData("enrolled", HttpStatusCode.OK)]
    [InlineData("unknown", HttpStatusCode.Unauthorized)]
    [InlineData("malformed", HttpStatusCode.Unauthorized)]
    public async Task A_forwarded_client_certificate_identifies_only_an_enrolled_agent(string kind, HttpStatusCode expected)
    {
        // The three cases: the enrolled certificate, a self-signed one the CA never issued, and
        // none at all for the malformed case.
        var certificate = kind switch
        {
            "enrolled" => await host.AgentCertificateAsync(),
            "unknown" => SelfSigned(),
            _ => null,
        };
        // For the malformed case the header carries a PEM frame that does not hold a valid
        // certificate.
        var pem = certificate is null
            ? "-----BEGIN CERTIFICATE-----\nbm90IGEgY2VydGlmaWNhdGU=\n-----END CERTIFICATE-----"
            : certificate.ExportCertificatePem();
        // The forwarded header is tried on the plain port, where no TLS client certificate is
        // present.
        using var client = host.Client(tls: false);
        using var request = new HttpRequestMessage(HttpMethod.Get, AgentRoute);
        // The PEM is URL-escaped because its line breaks cannot go in a header value.
        request.Headers.Add("X-Forwarded-Client-Certificate", Uri.EscapeDataString(pem));

        var response = await client.SendAsync(request);

        Assert.Equal(expected, response.StatusCode);
    }

    private static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        // The certificate is valid from a day before to a day after now, so only its unknown
        // issuer, not its dates, should set it apart.
        return new CertificateRequest("CN=stranger", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }
}
