using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace AlreLio.Tests.Agents;

[Collection("Agents")]
public sealed class AgentEnrollmentTests(LicensedAgentHost host)
{
    [Fact]
    public async Task An_agent_enrolls_once_with_its_token()
    {
        var id = await host.CreateAgentAsync(AgentKeys.Unique("enroll"));
        var token = await host.IssueTokenAsync(id);
        object Enrollment() => new { token, csrPem = AgentKeys.Csr(RSA.Create(2048)), custodyProfile = "software_sealed" };

        var first = await host.PostEnrollAsync(Enrollment());
        var second = await host.PostEnrollAsync(Enrollment());

        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, second.StatusCode);
        using var management = host.Management();
        var credentials = await management.GetFromJsonAsync<JsonArray>($"/v1/api/management/agent/{id}/credentials");
        var credential = Assert.Single(credentials!);
        Assert.Equal("software_sealed", credential!["custodyProfile"]!.GetValue<string>());
    }

    public static TheoryData<string> BadCsrs => new()
    {
        "not a certificate request",
        // A real CSR whose key is not the one the request names.
        "other-key",
    };

    [Theory]
    [MemberData(nameof(BadCsrs))]
    public async Task A_bad_csr_is_refused_and_leaves_the_token_usable(string csr)
    {
        var id = await host.CreateAgentAsync(AgentKeys.Unique("badcsr"));
        var token = await host.IssueTokenAsync(id);
        var key = RSA.Create(2048);
        var badCsr = csr == "other-key" ? AgentKeys.Csr(RSA.Create(2048)) : csr;

        var refused = await host.PostEnrollAsync(new
        {
            token, csrPem = badCsr, custodyProfile = "software_sealed", publicKeyFingerprintSha256 = AgentKeys.Fingerprint(key),
        });
        var accepted = await host.PostEnrollAsync(new
        {
            token, csrPem = AgentKeys.Csr(key), custodyProfile = "software_sealed", publicKeyFingerprintSha256 = AgentKeys.Fingerprint(key),
        });

        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Enrollment_attempts_are_limited_per_address_and_per_token(bool sameAddress)
    {
        var address = AgentKeys.RandomAddress();
        var token = "enr_" + Guid.NewGuid().ToString("N");
        var csr = AgentKeys.Csr(RSA.Create(2048));
        var statuses = new List<HttpStatusCode>();
        for (var i = 0; i < 21; i++)
        {
            var response = await host.PostEnrollAsync(
                new { token = sameAddress ? "enr_" + Guid.NewGuid().ToString("N") : token, csrPem = csr, custodyProfile = "software_sealed" },
                sameAddress ? address : AgentKeys.RandomAddress());
            statuses.Add(response.StatusCode);
        }

        Assert.All(statuses.Take(20), s => Assert.Equal(HttpStatusCode.BadRequest, s));
        Assert.Equal(HttpStatusCode.TooManyRequests, statuses[20]);
    }

    [Fact]
    public async Task The_agent_renews_and_rotates_its_credential()
    {
        var agent = await host.EnrolledAgentAsync(AgentKeys.Unique("creds"));
        using var original = host.AgentClient(agent.CertificatePem);

        var renewed = await original.PostAsJsonAsync("/v1/api/clients/me/credentials/renew", new { csrPem = AgentKeys.Csr(agent.Key) });
        Assert.Equal(HttpStatusCode.OK, renewed.StatusCode);
        var renewedPem = (await renewed.Content.ReadFromJsonAsync<JsonNode>())!["clientCertificatePem"]!.GetValue<string>();

        var newKey = RSA.Create(2048);
        using var afterRenewal = host.AgentClient(renewedPem);
        var rotated = await afterRenewal.PostAsJsonAsync("/v1/api/clients/me/credentials/rotate", new
        {
            csrPem = AgentKeys.Csr(newKey), custodyProfile = "software_sealed", publicKeyFingerprintSha256 = AgentKeys.Fingerprint(newKey),
        });
        Assert.Equal(HttpStatusCode.OK, rotated.StatusCode);
        var rotatedPem = (await rotated.Content.ReadFromJsonAsync<JsonNode>())!["clientCertificatePem"]!.GetValue<string>();

        // Only the newest certificate still identifies the agent.
        using var current = host.AgentClient(rotatedPem);
        Assert.Equal(HttpStatusCode.OK, (await current.GetAsync("/v1/api/clients/me/cloud")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await original.GetAsync("/v1/api/clients/me/cloud")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await afterRenewal.GetAsync("/v1/api/clients/me/cloud")).StatusCode);
        using var management = host.Management();
        var credentials = (await management.GetFromJsonAsync<JsonArray>($"/v1/api/management/agent/{agent.Id}/credentials"))!;
        Assert.Equal(3, credentials.Count);
        Assert.Single(credentials, c => c!["supersededAtUtc"] is null);
    }

    [Fact]
    public async Task Renewal_refuses_a_csr_for_another_key()
    {
        var agent = await host.EnrolledAgentAsync(AgentKeys.Unique("renew"));
        using var client = host.AgentClient(agent.CertificatePem);

        var response = await client.PostAsJsonAsync("/v1/api/clients/me/credentials/renew", new { csrPem = AgentKeys.Csr(RSA.Create(2048)) });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task Reported_operational_issues_are_listed_by_management_until_cleared()
    {
        var agent = await host.EnrolledAgentAsync(AgentKeys.Unique("status"));
        using var client = host.AgentClient(agent.CertificatePem);
        using var management = host.Management();
        // The reports come from another address than the enrollment, so the last-seen address tells them apart.
        var address = AgentKeys.RandomAddress();
        client.DefaultRequestHeaders.Add("X-Forwarded-For", address);
        var before = DateTime.UtcNow;

        var reported = await client.PostAsJsonAsync("/v1/api/clients/me/status", new
        {
            tpmPkcs11Available = false, tpmSealAvailable = false,
            operationalIssues = new[] { new { issueKind = "certificate_sync", summary = " sync failed " } },
        });
        var detail = await management.GetFromJsonAsync<JsonNode>($"/v1/api/management/agent/{agent.Id}");
        var cleared = await client.PostAsJsonAsync("/v1/api/clients/me/status", new
        {
            tpmPkcs11Available = false, tpmSealAvailable = false, operationalIssues = Array.Empty<object>(),
        });
        var afterClear = await management.GetFromJsonAsync<JsonNode>($"/v1/api/management/agent/{agent.Id}");
        var listed = (await management.GetFromJsonAsync<JsonArray>("/v1/api/management/agent"))!.Single(a => a!["id"]!.GetValue<Guid>() == agent.Id)!;

        Assert.Equal(HttpStatusCode.NoContent, reported.StatusCode);
        var issue = Assert.Single(detail!["operationalIssues"]!.AsArray());
        Assert.Equal("certificate_sync", issue!["issueKind"]!.GetValue<string>());
        Assert.Equal("sync failed", issue["summary"]!.GetValue<string>());
        Assert.Equal(HttpStatusCode.NoContent, cleared.StatusCode);
        Assert.False(afterClear!["hasOperationalIssues"]!.GetValue<bool>());
        Assert.Empty(afterClear["operationalIssues"]!.AsArray());
        Assert.Equal("running", listed["agentStatus"]!.GetValue<string>());
        Assert.Equal(address, listed["lastSeenIp"]!.GetValue<string>());
        Assert.True(listed["lastSeenAtUtc"]!.GetValue<DateTime>() >= before);
    }

    public static TheoryData<object?> BadIssueLists => new()
    {
        null,
        new[] { new { issueKind = "disk_full", summary = "x" } },
        new[] { new { issueKind = "certificate_sync", summary = "  " } },
        new[] { new { issueKind = "reachability_mesh", summary = new string('x', 257) } },
    };

    [Theory]
    [MemberData(nameof(BadIssueLists))]
    public async Task A_status_report_with_bad_issues_is_refused(object? issues)
    {
        var agent = await host.EnrolledAgentAsync(AgentKeys.Unique("badstatus"));
        using var client = host.AgentClient(agent.CertificatePem);

        var response = await client.PostAsJsonAsync("/v1/api/clients/me/status", new
        {
            tpmPkcs11Available = false, tpmSealAvailable = false, operationalIssues = issues,
        });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }
}

public sealed class AgentLicenceTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    [Fact]
    public async Task Agent_creation_is_refused_without_a_licence()
    {
        using var client = factory.CreateReadyClient();
        client.DefaultRequestHeaders.Authorization = new("Bearer", "123456");

        var response = await client.PostAsJsonAsync("/v1/api/management/agent", new { name = "unlicensed", description = "" });

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
    }
}
