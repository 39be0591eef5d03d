using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AlreLio.Api.Licensing;
using AlreLio.Configuration;
using AlreLio.Data;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Requests;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Certificates;

/// <summary>An enrolled agent: its id and the client certificate the enrollment issued.</summary>
public sealed record TestAgent(Guid Id, string CertificatePem);

/// <summary>
/// The licensed pebble host with room for agents (the agent quota answered for this host only), and
/// the steps the agent certificate tests share: management calls, DNS domain and catalogue rows,
/// enrollment of an agent, and agent calls carrying its certificate.
/// </summary>
public class AgentPkiHostFactory : LicensedHostFactory
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(s => s.AddSingleton<IAgentLicenseQuotaService, SeatsFree>());
    }

    public HttpClient Management()
    {
        var client = CreateReadyClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "123456");
        return client;
    }

    public HttpClient AgentClient(TestAgent agent)
    {
        var client = CreateReadyClient();
        client.DefaultRequestHeaders.Add("X-Forwarded-Client-Certificate", Uri.EscapeDataString(agent.CertificatePem));
        client.DefaultRequestHeaders.Add("X-Testing-Client-Id", agent.Id.ToString("D"));
        return client;
    }

    public static async Task<JsonElement> JsonAsync(HttpResponseMessage response, HttpStatusCode expected)
    {
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.StatusCode == expected, $"{(int)response.StatusCode}: {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>Creates an agent and an enrollment token through the management API, then enrolls it with a CSR.</summary>
    public async Task<TestAgent> EnrollAgentAsync(string name)
    {
        using var management = Management();
        var agent = await JsonAsync(await management.PostAsJsonAsync("/v1/api/management/agent/", new { name, description = "" }), HttpStatusCode.Created);
        var id = agent.GetProperty("id").GetGuid();
        var token = await JsonAsync(await management.PostAsync($"/v1/api/management/agent/{id}/enrollment-tokens", null), HttpStatusCode.OK);

        using var key = RSA.Create(2048);
        var csr = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();
        using var anonymous = CreateReadyClient();
        var enrolled = await JsonAsync(await anonymous.PostAsJsonAsync("/v1/api/clients/enroll", new
        {
            token = token.GetProperty("token").GetString(),
            csrPem = csr,
            custodyProfile = "software_sealed",
        }), HttpStatusCode.OK);
        return new TestAgent(enrolled.GetProperty("clientId").GetGuid(), enrolled.GetProperty("certificatePem").GetString()!);
    }

    /// <summary>A DNS domain row (the parent zone catalogue certificates sit under).</summary>
    public async Task<Guid> AddDNSDomainAsync(string name)
    {
        var dbFactory = Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>();
        await using var db = await dbFactory.CreateDbContextAsync();
        var domain = new DNSDomainEntity { Id = Guid.NewGuid(), DNSName = name };
        db.DNSDomains.Add(domain);
        await db.SaveChangesAsync();
        return domain.Id;
    }

    /// <summary>A catalogue certificate row, written through the catalogue service so no server-side issue starts.</summary>
    public async Task AddCatalogueCertificateAsync(string parent, string primary, CertificateKeySourceKind keySource)
    {
        await Services.GetRequiredService<ICatalogueCertificateMutationService>()
            .CreateAsync(new CreateCertificateRequest(parent, primary, "ops@" + parent, [], keySource, KeyAlgorithm: CertificateKeyAlgorithmKind.ECDSAP256));
        Services.GetRequiredService<ConfigurationService>().ReloadConfiguration();
    }

    /// <summary>A CA profile whose ACME backend (the production directory setting) points at pebble.</summary>
    public async Task<Guid> AddPebbleCaProfileAsync(HttpClient management)
    {
        var profile = await JsonAsync(await management.PostAsJsonAsync("/v1/api/management/ca-profile/", new { name = "pebble" }), HttpStatusCode.Created);
        var id = profile.GetProperty("id").GetGuid();
        await JsonAsync(await management.PostAsJsonAsync(
            $"/v1/api/management/ca-profile/{id}/backends", new { systemCaKind = "lets_encrypt_production", priority = 1 }), HttpStatusCode.Created);
        return id;
    }

    /// <summary>Creates a policy and grants it to a manual group holding the agents.</summary>
    public async Task<Guid> GrantPolicyAsync(HttpClient management, object policy, params Guid[] agentIds)
    {
        var created = await JsonAsync(await management.PostAsJsonAsync("/v1/api/management/certificate-policy/", policy), HttpStatusCode.Created);
        var id = created.GetProperty("id").GetGuid();
        var group = await JsonAsync(await management.PostAsJsonAsync("/v1/api/management/agent-group/", new
        {
            name = "group-" + id.ToString("N")[..8],
            description = "",
            groupKind = "manual",
            conditionMode = "or",
            conditions = Array.Empty<object>(),
            agentIds,
        }), HttpStatusCode.Created);
        await JsonAsync(await management.PostAsJsonAsync(
            $"/v1/api/management/certificate-policy/{id}/grants", new { agentGroupId = group.GetProperty("id").GetGuid() }), HttpStatusCode.NoContent);
        return id;
    }

    private sealed class SeatsFree : IAgentLicenseQuotaService
    {
        public Task<AgentLicenseQuotaSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new AgentLicenseQuotaSnapshot { Enforced = false });

        public Task<string?> GetAgentCreateDenialReasonAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<string?>(null);
    }
}
