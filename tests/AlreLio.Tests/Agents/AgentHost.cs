using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using AlreLio.Api.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Agents;

/// <summary>
/// The real server behind the licence check: this host alone answers "licensed" for the
/// certificate product and leaves agent creation unlimited.
/// </summary>
public sealed class LicensedAgentHost : AlreLioHostFactory
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        builder.ConfigureTestServices(services =>
        {
            services.AddSingleton<IAlreLioLicenseChecker, Licensed>();
            services.AddSingleton<IAgentLicenseQuotaService, FreeSeats>();
        });
    }

    public HttpClient Management()
    {
        var client = CreateReadyClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "123456");
        return client;
    }

    /// <summary>An agent client presents its identity certificate as the forwarded PEM.</summary>
    public HttpClient AgentClient(string certificatePem)
    {
        var client = CreateReadyClient();
        client.DefaultRequestHeaders.Add("X-Forwarded-Client-Certificate", Uri.EscapeDataString(certificatePem));
        client.DefaultRequestHeaders.Add("X-Testing-Client-Id", "agent-tests");
        return client;
    }

    public async Task<Guid> CreateAgentAsync(string name)
    {
        using var management = Management();
        var response = await management.PostAsJsonAsync("/v1/api/management/agent", new { name, description = "test" });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!["id"]!.GetValue<Guid>();
    }

    public async Task<string> IssueTokenAsync(Guid agentId)
    {
        using var management = Management();
        var response = await management.PostAsync($"/v1/api/management/agent/{agentId}/enrollment-tokens", null);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!["token"]!.GetValue<string>();
    }

    /// <summary>Posts an enrollment from its own client address, so no two callers share a rate bucket.</summary>
    public async Task<HttpResponseMessage> PostEnrollAsync(object body, string? address = null)
    {
        using var client = CreateReadyClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, "/v1/api/clients/enroll") { Content = JsonContent.Create(body) };
        request.Headers.Add("X-Forwarded-For", address ?? AgentKeys.RandomAddress());
        return await client.SendAsync(request);
    }

    /// <summary>Creates an agent and enrolls it as the agent program would.</summary>
    public async Task<TestAgent> EnrolledAgentAsync(string name)
    {
        var id = await CreateAgentAsync(name);
        var key = RSA.Create(2048);
        var response = await PostEnrollAsync(new
        {
            token = await IssueTokenAsync(id),
            csrPem = AgentKeys.Csr(key),
            custodyProfile = "software_sealed",
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = (await response.Content.ReadFromJsonAsync<JsonNode>())!;
        Assert.Equal(id, body["clientId"]!.GetValue<Guid>());
        return new TestAgent(id, key, body["certificatePem"]!.GetValue<string>());
    }

    private sealed class Licensed : IAlreLioLicenseChecker
    {
        public Task<bool> IsDNSLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<bool> IsCertificateLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
        public Task<bool> IsAtlasLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
    }

    private sealed class FreeSeats : IAgentLicenseQuotaService
    {
        public Task<AgentLicenseQuotaSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult(new AgentLicenseQuotaSnapshot { Enforced = false });
        public Task<string?> GetAgentCreateDenialReasonAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<string?>(null);
    }
}

[CollectionDefinition("Agents")]
public sealed class AgentsCollection : ICollectionFixture<LicensedAgentHost>;

public sealed record TestAgent(Guid Id, RSA Key, string CertificatePem);

public static class AgentKeys
{
    public static string Csr(RSA key) =>
        new CertificateRequest("CN=alrelio-agent", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSigningRequestPem();

    public static string Fingerprint(RSA key) => Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));

    public static string RandomAddress() => $"10.{Random.Shared.Next(256)}.{Random.Shared.Next(256)}.{Random.Shared.Next(1, 255)}";

    public static string Unique(string prefix) => prefix + "-" + Guid.NewGuid().ToString("N")[..8];
}
