/*
 * Tests the agent-facing certificate API through a PKI fixture shared by this class. The tests
 * cover issuance with a server-generated key or the agent's own CSR, refusals together with the
 * status and reason they record, renewal, and the manifest with its ensure action and ETag.
 * pki.IssueAsync returns a request id and pki.RequestStatusAsync reads back that request's status.
 * AgentPkiHostFactory.JsonAsync is given the status code a response must have and returns its
 * parsed JSON body. Names under pki.test, other.test and unmanaged.test lead to different policy
 * outcomes, as the refusals and listings below show.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AlreLio.Data;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Certificates;

/// <summary>
/// The class fixture is one AgentPkiFixture for every test here. Requests and certificates from one
/// test therefore stay visible to the others.
/// </summary>
[Collection(PkiIssuanceCollection.Name)]
public sealed class AgentCertificateTests(AgentPkiFixture pki) : IClassFixture<AgentPkiFixture>
{
    /// <summary>
    /// The agent's certificate manifest. Ensure calls are posted to this path followed by
    /// "/{name}/ensure".
    /// </summary>
    private const string Manifest = "/v1/api/clients/me/certificates";

    [Fact]
    public async Task A_server_generated_key_certificate_is_issued_by_the_CA_listed_and_downloaded()
    {
        var requestId = await pki.IssueAsync(new { primaryDNSName = "srv.pki.test", generateKeyOnServer = true, keyAlgorithm = "ecdsa_p256" });

        var status = await pki.RequestStatusAsync(requestId);
        // On failure, the message shows the whole status document.
        Assert.True(status.GetProperty("status").GetString() == "issued", status.ToString());
        using var agent = pki.AgentClient(pki.Agent);
        var listed = await agent.GetFromJsonAsync<JsonElement>("/v1/api/certificates/");
        Assert.Contains(listed.EnumerateArray(), c => c.GetProperty("primaryDNSName").GetString() == "srv.pki.test");

        // The concat bundle holds both the certificate and its private key in PEM. The same text
        // is therefore passed as certificate and key, and the loaded certificate has a private
        // key.
        var bundle = await agent.GetStringAsync("/v1/api/certificates/srv.pki.test/download?type=concat");
        using var cert = X509Certificate2.CreateFromPem(bundle, bundle);
        Assert.Equal("srv.pki.test", cert.GetNameInfo(X509NameType.DnsName, false));
        Assert.True(cert.HasPrivateKey);
        // The DER download must be byte-for-byte the certificate found in the PEM bundle.
        Assert.Equal(cert.RawData, await agent.GetByteArrayAsync("/v1/api/certificates/srv.pki.test/download?type=cert&format=der"));
    }

    [Fact]
    public async Task A_certificate_for_the_agents_own_CSR_carries_the_agents_key()
    {
        // The key pair is created locally and only its CSR is sent.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var requestId = await pki.IssueAsync(new { primaryDNSName = "csr.pki.test", csrPem = AgentPkiFixture.Csr("csr.pki.test", key), keyAlgorithm = "ecdsa_p256" });

        using var agent = pki.AgentClient(pki.Agent);
        var pem = await agent.GetStringAsync($"/v1/api/certificates/requests/{requestId}/download?type=cert");
        using var cert = X509Certificate2.CreateFromPem(pem);
        // Comparing the SubjectPublicKeyInfo shows the certificate carries the agent's own public
        // key.
        Assert.Equal(key.ExportSubjectPublicKeyInfo(), cert.PublicKey.ExportSubjectPublicKeyInfo());
    }

    [Theory]
    [InlineData("srv.pki.test", "ec-csr", "Issuance is denied because the certificate is configured for server-generated keys.")]
    [InlineData("csr.pki.test", "server", "Issuance is denied because the certificate is configured for client-supplied keys.")]
    [InlineData("csr.pki.test", "rsa-csr", "Issuance is denied because the CSR key type does not match the required key algorithm (ECDSAP256).")]
    public async Task A_request_of_the_wrong_key_shape_is_refused_with_422_and_its_reason_recorded(string name, string keyShape, string reason)
    {
        using AsymmetricAlgorithm key = keyShape == "rsa-csr" ? RSA.Create(2048) : ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var agent = pki.AgentClient(pki.Agent);

        // A server-shaped request sends no CSR. The other shapes send a CSR built from the RSA or
        // ECDSA key chosen above, while every request asks for ecdsa_p256.
        var refused = await AgentPkiHostFactory.JsonAsync(await agent.PostAsJsonAsync("/v1/api/certificates/requests", new
        {
            primaryDNSName = name,
            generateKeyOnServer = keyShape == "server",
            csrPem = keyShape == "server" ? null : AgentPkiFixture.Csr(name, key),
            keyAlgorithm = "ecdsa_p256",
        }), HttpStatusCode.UnprocessableEntity);

        // Even a refused request returns a requestId. Its status is therefore recorded and can be
        // read back.
        var status = await pki.RequestStatusAsync(refused.GetProperty("requestId").GetGuid());
        Assert.Equal("denied", status.GetProperty("status").GetString());
        // StartsWith allows the recorded reason to carry extra text after the expected sentence.
        Assert.StartsWith(reason, status.GetProperty("failureReason").GetString());
    }

    [Theory]
    [InlineData("nope.other.test", "No granted policy matches \"nope.other.test\" for issue.")]
    [InlineData("www.unmanaged.test", "AlreLio does not manage DNS domain \"unmanaged.test\"")]
    public async Task A_name_outside_the_granted_policies_is_refused_with_403_and_the_reason_recorded(string name, string reason)
    {
        using var agent = pki.AgentClient(pki.Agent);

        // These requests name no key algorithm, so the refusal depends only on the name.
        var refused = await AgentPkiHostFactory.JsonAsync(await agent.PostAsJsonAsync("/v1/api/certificates/requests",
            new { primaryDNSName = name, generateKeyOnServer = true }), HttpStatusCode.Forbidden);

        var status = await pki.RequestStatusAsync(refused.GetProperty("requestId").GetGuid());
        Assert.Equal("denied", status.GetProperty("status").GetString());
        Assert.StartsWith(reason, status.GetProperty("failureReason").GetString());
    }

    [Fact]
    public async Task A_request_another_worker_has_just_claimed_is_not_processed_a_second_time()
    {
        using var agent = pki.AgentClient(pki.Agent);
        // The request is accepted with 202, so it is queued for processing rather than issued
        // during the call.
        var accepted = await AgentPkiHostFactory.JsonAsync(await agent.PostAsJsonAsync("/v1/api/certificates/requests",
            new { primaryDNSName = "srv.pki.test", generateKeyOnServer = true, keyAlgorithm = "ecdsa_p256" }), HttpStatusCode.Accepted);
        var requestId = accepted.GetProperty("requestId").GetGuid();
        var dbFactory = pki.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>();
        // The request waited a minute in the queue; another worker has just claimed its task and the request.
        await using (var db = await dbFactory.CreateDbContextAsync())
        {
            var taskId = (await db.CertificateRequests.SingleAsync(r => r.Id == requestId)).IdProcessingAlreLioTask;
            // The request's processing task is marked Running, started now.
            await db.Tasks.Where(t => t.Id == taskId).ExecuteUpdateAsync(s => s
                .SetProperty(t => t.Status, AlreLioTaskStatus.Running).SetProperty(t => t.StartedAt, DateTime.UtcNow));
            // The request is marked Processing and dated one minute earlier, as if another worker
            // had already claimed it.
            await db.CertificateRequests.Where(r => r.Id == requestId).ExecuteUpdateAsync(s => s
                .SetProperty(r => r.Status, CertificateRequestStatusKind.Processing).SetProperty(r => r.CreatedAtUtc, DateTime.UtcNow.AddMinutes(-1)));
        }

        await pki.Services.GetRequiredService<ICertificateIssuanceService>().ProcessPendingRequestAsync(requestId);

        // The request must still be reported as "issuing", and no certificate may exist for it.
        Assert.Equal("issuing", (await pki.RequestStatusAsync(requestId)).GetProperty("status").GetString());
        Assert.Null(await pki.Services.GetRequiredService<ICertificatePersistenceService>().FindByRequestIdAsync(requestId));
        // The other worker's claim ends without a certificate.
        await using (var db = await dbFactory.CreateDbContextAsync())
        {
            await db.CertificateRequests.Where(r => r.Id == requestId)
                .ExecuteUpdateAsync(s => s.SetProperty(r => r.Status, CertificateRequestStatusKind.Failed));
        }
    }

    [Fact]
    public async Task A_certificate_issued_under_an_issue_only_policy_is_neither_listed_nor_downloadable()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // drop.other.test is issued with a client CSR, but the tests below show its policy allows
        // neither listing nor download.
        var requestId = await pki.IssueAsync(new { primaryDNSName = "drop.other.test", csrPem = AgentPkiFixture.Csr("drop.other.test", key), keyAlgorithm = "ecdsa_p256" });
        Assert.Equal("issued", (await pki.RequestStatusAsync(requestId)).GetProperty("status").GetString());

        using var agent = pki.AgentClient(pki.Agent);
        var listed = await agent.GetFromJsonAsync<JsonElement>("/v1/api/certificates/");
        Assert.DoesNotContain(listed.EnumerateArray(), c => c.GetProperty("primaryDNSName").GetString() == "drop.other.test");
        // Downloading it by name answers 403 rather than 404.
        Assert.Equal(HttpStatusCode.Forbidden, (await agent.GetAsync("/v1/api/certificates/drop.other.test/download")).StatusCode);
    }

    [Fact]
    public async Task The_agent_renews_a_server_key_certificate_and_gets_a_new_one()
    {
        // The request issues a fresh server-key certificate. Its record becomes the baseline the
        // renewal must replace.
        var requestId = await pki.IssueAsync(new { primaryDNSName = "srv.pki.test", generateKeyOnServer = true, keyAlgorithm = "ecdsa_p256" });
        var certificates = pki.Services.GetRequiredService<ICertificatePersistenceService>();
        var before = await certificates.FindByRequestIdAsync(requestId);
        using var agent = pki.AgentClient(pki.Agent);

        await AgentPkiHostFactory.JsonAsync(await agent.PostAsync("/v1/api/certificates/srv.pki.test/renew", null), HttpStatusCode.OK);

        // After the renewal, the latest deployable certificate for this agent and name must be a
        // different record.
        var latest = await certificates.FindLatestDeployableForClientAsync(pki.Agent.Id, "srv.pki.test");
        Assert.NotEqual(before!.Id, latest!.Id);
    }

    [Theory]
    [InlineData("csr.pki.test", HttpStatusCode.UnprocessableEntity)]
    [InlineData("drop.other.test", HttpStatusCode.Forbidden)]
    public async Task Renewal_is_refused_for_a_client_key_or_without_the_renew_action(string name, HttpStatusCode expected)
    {
        using var agent = pki.AgentClient(pki.Agent);

        var response = await agent.PostAsync($"/v1/api/certificates/{name}/renew", null);

        Assert.Equal(expected, response.StatusCode);
    }

    [Fact]
    public async Task The_manifest_offers_what_policy_allows_and_ensure_issues_it_then_reports_it_current()
    {
        // A catalogue certificate is added under other.test. The manifest must not offer it to
        // this agent.
        await pki.AddCatalogueCertificateAsync("other.test", "hidden.other.test", CertificateKeySourceKind.ServerGenerated);
        using var agent = pki.AgentClient(pki.Agent);
        // Single fails if the auto.pki.test row is missing or appears more than once.
        JsonElement Row(JsonElement rows) => rows.EnumerateArray().Single(r => r.GetProperty("primaryDNSName").GetString() == "auto.pki.test");

        var offered = await AgentPkiHostFactory.JsonAsync(await agent.GetAsync(Manifest), HttpStatusCode.OK);
        Assert.DoesNotContain(offered.EnumerateArray(), r => r.GetProperty("primaryDNSName").GetString() == "hidden.other.test");
        // Before issuance, ensure is allowed but download is not.
        Assert.True(Row(offered).GetProperty("allowed").GetProperty("ensure").GetBoolean());
        Assert.False(Row(offered).GetProperty("allowed").GetProperty("download").GetBoolean());

        var started = await AgentPkiHostFactory.JsonAsync(await agent.PostAsync(Manifest + "/auto.pki.test/ensure", null), HttpStatusCode.Accepted);
        // The queued issuance is drained so that the second ensure finds the certificate and
        // reports it current with 200.
        pki.DrainIssuance();
        var again = await AgentPkiHostFactory.JsonAsync(await agent.PostAsync(Manifest + "/auto.pki.test/ensure", null), HttpStatusCode.OK);
        Assert.Equal("current", again.GetProperty("status").GetString());

        var response = await agent.GetAsync(Manifest);
        var issued = Row(await AgentPkiHostFactory.JsonAsync(response, HttpStatusCode.OK));
        // The manifest row's id equals the request id returned by the first ensure.
        Assert.Equal(started.GetProperty("idCertificateRequest").GetGuid(), issued.GetProperty("id").GetGuid());
        Assert.True(issued.GetProperty("allowed").GetProperty("download").GetBoolean());
        using var unchanged = new HttpRequestMessage(HttpMethod.Get, Manifest);
        // Sending the previous ETag in If-None-Match must give 304 while the manifest has not
        // changed.
        unchanged.Headers.IfNoneMatch.Add(response.Headers.ETag!);
        Assert.Equal(HttpStatusCode.NotModified, (await agent.SendAsync(unchanged)).StatusCode);
    }

    [Theory]
    [InlineData("www.unmanaged.test")]
    [InlineData("nope.other.test")]
    public async Task Ensure_for_an_unknown_or_not_allowed_name_is_refused_with_403_and_recorded(string name)
    {
        using var agent = pki.AgentClient(pki.Agent);

        var refused = await AgentPkiHostFactory.JsonAsync(await agent.PostAsync($"{Manifest}/{name}/ensure", null), HttpStatusCode.Forbidden);

        // The refused ensure still records a request, and that request reads back as denied.
        var status = await pki.RequestStatusAsync(refused.GetProperty("idCertificateRequest").GetGuid());
        Assert.Equal("denied", status.GetProperty("status").GetString());
    }
}
