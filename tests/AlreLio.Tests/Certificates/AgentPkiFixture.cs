using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Certificates;

/// <summary>
/// The classes on this fixture issue the same names through pebble's one challenge server, so they run
/// one after the other.
/// </summary>
[CollectionDefinition(Name)]
public sealed class PkiIssuanceCollection
{
    public const string Name = "pki.test issuance";
}

/// <summary>
/// One enrolled agent under two policies: "*.pki.test" (issue, download, renew; CA pebble) and the
/// exact name "drop.other.test" (issue only). Catalogue: srv.pki.test and auto.pki.test (server-generated key),
/// csr.pki.test and drop.other.test (client-supplied CSR).
/// </summary>
public sealed class AgentPkiFixture : AgentPkiHostFactory, IAsyncLifetime
{
    public TestAgent Agent { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        using var management = Management();
        var caProfile = await AddPebbleCaProfileAsync(management);
        await AddDNSDomainAsync("pki.test");
        await AddDNSDomainAsync("other.test");
        await AddCatalogueCertificateAsync("pki.test", "srv.pki.test", CertificateKeySourceKind.ServerGenerated);
        await AddCatalogueCertificateAsync("pki.test", "auto.pki.test", CertificateKeySourceKind.ServerGenerated);
        await AddCatalogueCertificateAsync("pki.test", "csr.pki.test", CertificateKeySourceKind.ClientSupplied);
        await AddCatalogueCertificateAsync("other.test", "drop.other.test", CertificateKeySourceKind.ClientSupplied);
        Agent = await EnrollAgentAsync("web-1");
        await GrantPolicyAsync(management, new
        {
            name = "pki",
            allowedActions = new[] { "issue", "download", "renew" },
            dnsNamePattern = "*.pki.test",
            idCaProfile = caProfile,
        }, Agent.Id);
        await GrantPolicyAsync(management, new
        {
            name = "issue-only",
            allowedActions = new[] { "issue" },
            primaryDNSNameExact = "drop.other.test",
            idCaProfile = caProfile,
        }, Agent.Id);
    }

    Task IAsyncLifetime.DisposeAsync() => Task.CompletedTask;

    /// <summary>Runs the issuance queue as its worker would, until no pending task is left.</summary>
    public void DrainIssuance()
    {
        var tasks = Services.GetRequiredService<ICertificateIssuanceTaskService>();
        while (tasks.TryExecuteNextPending())
        {
        }
    }

    /// <summary>Requests a certificate as the agent and runs the issuance queue; returns the request id.</summary>
    public async Task<Guid> IssueAsync(object body)
    {
        using var agent = AgentClient(Agent);
        var accepted = await JsonAsync(await agent.PostAsJsonAsync("/v1/api/certificates/requests", body), HttpStatusCode.Accepted);
        DrainIssuance();
        var requestId = accepted.GetProperty("requestId").GetGuid();
        // The host's own issuance worker may have claimed the task first: wait until it has settled.
        for (var i = 0; i < 120 && (await RequestStatusAsync(requestId)).GetProperty("status").GetString() is "pending" or "validating" or "issuing"; i++)
        {
            await Task.Delay(500);
        }

        return requestId;
    }

    /// <summary>A CSR as an agent makes it: the name as CN and as the one DNS SAN.</summary>
    public static string Csr(string name, AsymmetricAlgorithm key)
    {
        var request = key is RSA rsa
            ? new CertificateRequest($"CN={name}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            : new CertificateRequest($"CN={name}", (ECDsa)key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(name);
        request.CertificateExtensions.Add(san.Build());
        return request.CreateSigningRequestPem();
    }

    public async Task<JsonElement> RequestStatusAsync(Guid requestId)
    {
        using var agent = AgentClient(Agent);
        return await JsonAsync(await agent.GetAsync($"/v1/api/certificates/requests/{requestId}"), HttpStatusCode.OK);
    }
}
