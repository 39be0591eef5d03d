/*
 * Exercises what happens to certificates after issuance, through the host built by
 * AgentPkiFixture. Management HTTP calls only queue revoke, rekey and CA-status refresh work. Each
 * test then drains the matching service's pending tasks synchronously before checking the database
 * rows, the PEM files on disk and the CA's own view through PebblePeer. Some tests overwrite
 * stored PEM files or database timestamps to simulate a foreign chain, near expiry or elapsed
 * time. The tests share one fixture, so rows from earlier tests remain, and a lookup by DNS name
 * returns the latest active certificate for that name.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using AlreLio.Acme;
using AlreLio.Core.Renewal;
using AlreLio.Data;
using AlreLio.Data.Persistence.Certificate;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Certificates;

/// <summary>What follows an agent's issuance: revoke, rekey, CA status, renewal, and the operator's views of it.</summary>
[Collection(PkiIssuanceCollection.Name)]
public sealed class CertificateLifecycleTests(AgentPkiFixture pki) : IClassFixture<AgentPkiFixture>
{
    /// <summary>
    /// Resolved from the fixture's service provider on each access rather than cached; every row
    /// check in these tests goes through it.
    /// </summary>
    private ICertificatePersistenceService Certificates => pki.Services.GetRequiredService<ICertificatePersistenceService>();

    /// <summary>
    /// Issues with a server-generated P-256 key, then loads the row by the returned request id. The
    /// NotNull assertion fails the test if issuance left no certificate row, and lets callers treat
    /// the result as non-null.
    /// </summary>
    private async Task<CertificateEntity> IssueServerKeyAsync(string name)
    {
        var requestId = await pki.IssueAsync(new { primaryDNSName = name, generateKeyOnServer = true, keyAlgorithm = "ecdsa_p256" });
        var issued = await Certificates.FindByRequestIdAsync(requestId);
        Assert.NotNull(issued);
        return issued;
    }

    /// <summary>
    /// Joins the host's resolved ACME storage root with the row's relative storage directory and
    /// appends cert.pem. fullchain.pem in the same directory is reached through
    /// Path.GetDirectoryName of this result.
    /// </summary>
    private string CertificatePath(CertificateEntity certificate) => Path.Combine(
        CertificateStoragePaths.ResolveAbsoluteDirectory(
            pki.Services.GetRequiredService<IAcmeStoragePaths>().GetResolvedStoragePath(), certificate.StorageRelativePath),
        "cert.pem");

    /// <summary>
    /// Parses whatever PEM is on disk now, so a test that overwrote cert.pem gets its own
    /// certificate back here. The caller disposes it.
    /// </summary>
    private X509Certificate2 Stored(CertificateEntity certificate) => X509Certificate2.CreateFromPem(File.ReadAllText(CertificatePath(certificate)));

    /// <summary>
    /// Calls next until it returns false, so every queued task of one kind has run before the
    /// assertions. It does not return while next keeps returning true.
    /// </summary>
    private static void Drain(Func<bool> next)
    {
        while (next())
        {
        }
    }

    [Fact]
    public async Task A_certificate_created_with_two_alternative_names_is_issued_for_all_three_names()
    {
        using var management = pki.Management();
        // JsonAsync checks for Created; the body asks for one primary name plus two alternative
        // names.
        await AgentPkiHostFactory.JsonAsync(await management.PostAsJsonAsync("/v1/api/management/certificate/", new
        {
            parentDomain = "pki.test",
            primaryDnsName = "multi.pki.test",
            email = "ops@pki.test",
            subjectAlternativeNames = new[] { "alt1.pki.test", "alt2.pki.test" },
        }), HttpStatusCode.Created);

        // Issuance starts in the background after the create; its result is awaited here.
        CertificateEntity? issued = null;
        // Polls up to 120 times with a 500 ms pause, about 60 seconds in all, and stops at the
        // first active certificate found for the primary name. If none appears, issued stays null
        // and the NotNull below fails.
        for (var i = 0; i < 120 && issued is null; i++)
        {
            await Task.Delay(500);
            issued = await Certificates.FindLatestActiveByPrimaryDNSNameAsync("multi.pki.test");
        }

        Assert.NotNull(issued);
        using var cert = Stored(issued);
        // Single requires exactly one SAN extension. Order sorts the names, so the result does not
        // depend on how the CA arranged them, and the primary name must be among them.
        var names = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single().EnumerateDnsNames();
        Assert.Equal(["alt1.pki.test", "alt2.pki.test", "multi.pki.test"], names.Order());
    }

    [Fact]
    public async Task Server_side_issuance_still_works_after_the_catalogue_agent_was_deleted()
    {
        using var management = pki.Management();
        // Renewing before the deletion shows the server-side path works, so a failure of the
        // second renew can only come from the deletion.
        Assert.Equal(HttpStatusCode.OK, (await management.PostAsync("/v1/api/management/certificate/srv.pki.test/renew", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent,
            (await management.DeleteAsync($"/v1/api/management/agent/{CatalogueIssuanceConstants.CatalogueAgentId}")).StatusCode);

        // The same renew must still succeed once the catalogue agent is gone.
        Assert.Equal(HttpStatusCode.OK, (await management.PostAsync("/v1/api/management/certificate/srv.pki.test/renew", null)).StatusCode);
    }

    [Fact]
    public async Task A_revoke_is_queued_carried_out_at_the_CA_and_recorded_as_the_CA_status()
    {
        var issued = await IssueServerKeyAsync("srv.pki.test");
        using var management = pki.Management();

        // The revoke is only queued (Accepted); Drain carries it out against the CA.
        await AgentPkiHostFactory.JsonAsync(await management.PostAsJsonAsync(
            $"/v1/api/management/certificate/{issued.Id}/revoke", new { reason = "superseded" }), HttpStatusCode.Accepted);
        Drain(() => pki.Services.GetRequiredService<ICertificateRevokeService>().TryExecuteNextPendingRevokeTask());

        using var cert = Stored(issued);
        // The serial is read from the stored certificate, so this checks the CA's own record and
        // not only the local state.
        Assert.Equal("Revoked", await PebblePeer.CertificateStatusAsync(cert.SerialNumber));
        // The reason given in the request is reported back as the revocation reason.
        var status = await management.GetFromJsonAsync<JsonElement>($"/v1/api/management/certificate/{issued.Id}/ca-status");
        Assert.Equal("revoked", status.GetProperty("statusKind").GetString());
        Assert.Equal("superseded", status.GetProperty("revocationReason").GetString());
        // A certificate that is already revoked cannot be revoked again: Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await management.PostAsJsonAsync(
            $"/v1/api/management/certificate/{issued.Id}/revoke", new { reason = "superseded" })).StatusCode);
    }

    [Fact]
    public async Task A_revoke_the_CA_refuses_leaves_the_certificate_active_and_can_be_requested_again()
    {
        var issued = await IssueServerKeyAsync("srv.pki.test");
        // The stored chain now holds a certificate the CA never issued, so the CA refuses to revoke it.
        using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            // A fresh key and a self-signed certificate with the same CN, valid from one day ago
            // to 30 days ahead. Only fullchain.pem is replaced; cert.pem keeps the issued
            // certificate.
            using var foreign = new CertificateRequest("CN=srv.pki.test", key, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(CertificatePath(issued))!, "fullchain.pem"), foreign.ExportCertificatePem());
        }
        using var management = pki.Management();

        await AgentPkiHostFactory.JsonAsync(await management.PostAsJsonAsync(
            $"/v1/api/management/certificate/{issued.Id}/revoke", new { reason = "superseded" }), HttpStatusCode.Accepted);
        Drain(() => pki.Services.GetRequiredService<ICertificateRevokeService>().TryExecuteNextPendingRevokeTask());

        // The refused revoke must not leave the row revoked or pending.
        Assert.Equal(CertificateOperationalStatusKind.Active, (await Certificates.FindByIdAsync(issued.Id))!.OperationalStatusKind);
        // Because the row is still Active, the same request is accepted again rather than refused
        // with Conflict as after a successful revoke.
        Assert.Equal(HttpStatusCode.Accepted, (await management.PostAsJsonAsync(
            $"/v1/api/management/certificate/{issued.Id}/revoke", new { reason = "superseded" })).StatusCode);
    }

    [Fact]
    public async Task A_rekey_issues_a_replacement_with_a_new_key_and_schedules_the_old_ones_revocation()
    {
        var issued = await IssueServerKeyAsync("srv.pki.test");
        using var management = pki.Management();

        await AgentPkiHostFactory.JsonAsync(await management.PostAsJsonAsync(
            $"/v1/api/management/certificate/{issued.Id}/rekey", new { reason = "key_compromise" }), HttpStatusCode.Accepted);
        // The issuance queue is drained before the rekey queue; the replacement is issued through
        // the normal issuance path.
        pki.DrainIssuance();
        Drain(() => pki.Services.GetRequiredService<ICertificateRekeyService>().TryExecuteNextPendingRekeyTask());

        var old = await Certificates.FindByIdAsync(issued.Id);
        // The old certificate is not revoked at once. Its revoke time must lie more than 50
        // minutes ahead.
        Assert.Equal(CertificateOperationalStatusKind.PendingRevocation, old!.OperationalStatusKind);
        Assert.True(old.ScheduledRevokeAtUtc > DateTime.UtcNow.AddMinutes(50));
        // The latest active certificate for the name is now the replacement, which must be a
        // different row.
        var replacement = await Certificates.FindLatestActiveByPrimaryDNSNameAsync("srv.pki.test");
        Assert.NotEqual(issued.Id, replacement!.Id);
        using var oldCert = Stored(issued);
        using var newCert = Stored(replacement);
        // Compares the DER SubjectPublicKeyInfo bytes, so a replacement that reused the old key
        // would fail here.
        Assert.NotEqual(oldCert.PublicKey.ExportSubjectPublicKeyInfo(), newCert.PublicKey.ExportSubjectPublicKeyInfo());
        // A certificate already pending revocation cannot be rekeyed again: Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await management.PostAsJsonAsync(
            $"/v1/api/management/certificate/{issued.Id}/rekey", new { reason = "key_compromise" })).StatusCode);
    }

    [Fact]
    public async Task A_rekeyed_certificate_is_revoked_when_its_grace_period_ends_and_stays_revoked()
    {
        var issued = await IssueServerKeyAsync("srv.pki.test");
        using var management = pki.Management();
        await AgentPkiHostFactory.JsonAsync(await management.PostAsJsonAsync(
            $"/v1/api/management/certificate/{issued.Id}/rekey", new { reason = "superseded" }), HttpStatusCode.Accepted);
        pki.DrainIssuance();
        // Kept in a variable because its queue is drained twice: once for the rekey, once for the
        // revoke.
        var rekey = pki.Services.GetRequiredService<ICertificateRekeyService>();
        Drain(() => rekey.TryExecuteNextPendingRekeyTask());

        // The grace period is over.
        await using (var db = await pki.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>().CreateDbContextAsync())
        {
            // ExecuteUpdateAsync writes straight to the table without loading the row. Setting the
            // revoke time one minute in the past makes the revoke due on the next drain.
            await db.Certificates.Where(c => c.Id == issued.Id)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.ScheduledRevokeAtUtc, DateTime.UtcNow.AddMinutes(-1)));
        }

        // The second drain picks up the revoke that is now due.
        Drain(() => rekey.TryExecuteNextPendingRekeyTask());
        // The host's own re-key worker may have claimed the revoke first: wait until it has settled.
        var old = await Certificates.FindByIdAsync(issued.Id);
        // Polls up to 60 times with a 500 ms pause, about 30 seconds, while the row is still
        // PendingRevocation, and stops on any other status.
        for (var i = 0; i < 60 && old!.OperationalStatusKind == CertificateOperationalStatusKind.PendingRevocation; i++)
        {
            await Task.Delay(500);
            old = await Certificates.FindByIdAsync(issued.Id);
        }

        using var cert = Stored(issued);
        // Both the CA and the local row must show the revocation, and a later rekey is refused
        // with Conflict.
        Assert.Equal("Revoked", await PebblePeer.CertificateStatusAsync(cert.SerialNumber));
        Assert.Equal(CertificateOperationalStatusKind.Revoked, old!.OperationalStatusKind);
        Assert.Equal(HttpStatusCode.Conflict, (await management.PostAsJsonAsync(
            $"/v1/api/management/certificate/{issued.Id}/rekey", new { reason = "superseded" })).StatusCode);
    }

    [Fact]
    public async Task A_CA_status_refresh_replaces_the_issuance_baseline_with_the_ACME_providers_answer()
    {
        var issued = await IssueServerKeyAsync("srv.pki.test");
        using var management = pki.Management();
        var baseline = await management.GetFromJsonAsync<JsonElement>($"/v1/api/management/certificate/{issued.Id}/ca-status");
        // Right after issuance the recorded CA status is valid.
        Assert.Equal("valid", baseline.GetProperty("statusKind").GetString());

        await AgentPkiHostFactory.JsonAsync(await management.PostAsync(
            $"/v1/api/management/certificate/{issued.Id}/ca-status/refresh", null), HttpStatusCode.Accepted);
        // The refresh is queued by the POST and carried out here.
        Drain(() => pki.Services.GetRequiredService<ICertificateCaStatusRefreshService>().TryExecuteNextPendingRefreshTask());

        var refreshed = await management.GetFromJsonAsync<JsonElement>($"/v1/api/management/certificate/{issued.Id}/ca-status");
        // The provider's answer replaces the baseline. lastCheckedAtUtc must move past the
        // baseline's value, and a next check must be scheduled in the future.
        Assert.Equal("unsupported", refreshed.GetProperty("statusKind").GetString());
        Assert.True(refreshed.GetProperty("lastCheckedAtUtc").GetDateTime() > baseline.GetProperty("lastCheckedAtUtc").GetDateTime());
        Assert.True(refreshed.GetProperty("nextCheckAtUtc").GetDateTime() > DateTime.UtcNow);
    }

    [Fact]
    public async Task The_renewal_cycle_renews_only_the_certificate_close_to_expiry()
    {
        // Keeps its normal validity and serves as the certificate the cycle must leave alone.
        var fresh = await IssueServerKeyAsync("srv.pki.test");
        var expiring = await IssueServerKeyAsync("auto.pki.test");
        // Time is moved forward for auto.pki.test only: its stored certificate now ends in ten days.
        using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
        {
            // A self-signed certificate valid from 80 days ago, with a SAN for the same name,
            // replaces cert.pem only.
            var request = new CertificateRequest("CN=auto.pki.test", key, HashAlgorithmName.SHA256);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("auto.pki.test");
            request.CertificateExtensions.Add(san.Build());
            using var shortLived = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-80), DateTimeOffset.UtcNow.AddDays(10));
            File.WriteAllText(CertificatePath(expiring), shortLived.ExportCertificatePem());
        }
        // Read before the cycle so the check at the end can show srv.pki.test got no new row.
        var freshLatest = (await Certificates.FindLatestActiveByPrimaryDNSNameAsync("srv.pki.test"))!.Id;

        // Runs one renewal pass synchronously.
        pki.Services.GetRequiredService<ICertificateRenewalCycleService>().CheckAndRenewCertificates();

        var renewed = await Certificates.FindLatestActiveByPrimaryDNSNameAsync("auto.pki.test");
        // The renewal wrote a new row. NotAfter more than 60 days ahead shows its file holds a new
        // certificate, not the 10-day self-signed one. NotAfter is in local time, so it is
        // compared with DateTime.Now.
        Assert.NotEqual(expiring.Id, renewed!.Id);
        using var renewedCert = Stored(renewed);
        Assert.True(renewedCert.NotAfter > DateTime.Now.AddDays(60));
        Assert.Equal(freshLatest, (await Certificates.FindLatestActiveByPrimaryDNSNameAsync("srv.pki.test"))!.Id);
    }

    [Fact]
    public async Task The_operator_sees_issued_and_denied_requests_with_their_status()
    {
        var issued = await IssueServerKeyAsync("srv.pki.test");
        // Uses the fixture's agent credentials, not the management client.
        using var agent = pki.AgentClient(pki.Agent);
        // The name is outside the agent's granted policies. The request is refused with Forbidden,
        // but it is still recorded with a requestId.
        var denied = await AgentPkiHostFactory.JsonAsync(await agent.PostAsJsonAsync("/v1/api/certificates/requests",
            new { primaryDNSName = "nope.other.test", generateKeyOnServer = true }), HttpStatusCode.Forbidden);
        using var management = pki.Management();

        var list = (await management.GetFromJsonAsync<JsonElement>("/v1/api/management/certificate-requests/")).EnumerateArray().ToList();
        // Rows are matched through the issued certificate's request id, because the list also
        // holds requests from other tests.
        var issuedRow = list.Single(r => r.GetProperty("id").GetGuid() == issued.IdCertificateRequest);
        Assert.Equal(("issued", "web-1"), (issuedRow.GetProperty("status").GetString(), issuedRow.GetProperty("agentName").GetString()));
        // The CA backend used is reported as a string value, not null.
        Assert.Equal(JsonValueKind.String, issuedRow.GetProperty("caProfileBackendUsedId").ValueKind);
        var deniedRow = list.Single(r => r.GetProperty("id").GetGuid() == denied.GetProperty("requestId").GetGuid());
        Assert.Equal("denied", deniedRow.GetProperty("status").GetString());
        Assert.StartsWith("No granted policy matches", deniedRow.GetProperty("failureReason").GetString());

        var detail = await management.GetFromJsonAsync<JsonElement>($"/v1/api/management/certificate-requests/{issued.IdCertificateRequest}");
        // Matches the server-side key generation used by IssueServerKeyAsync: the key algorithm is
        // ecdsa_p256 and the agent submitted no CSR.
        Assert.Equal(("ecdsa_p256", false), (detail.GetProperty("keyAlgorithm").GetString(), detail.GetProperty("csrSubmittedByAgent").GetBoolean()));
    }

    [Fact]
    public async Task The_PKI_dashboard_counts_the_issued_certificates_and_their_CA()
    {
        await IssueServerKeyAsync("srv.pki.test");
        // Counted through persistence after issuing, so the KPI must equal all active
        // certificates, including other tests' certificates. For the same reason the issued counts
        // below are only checked as at least 1.
        var active = (await Certificates.ListAllActiveAsync()).Count;
        using var management = pki.Management();

        var summary = await management.GetFromJsonAsync<JsonElement>("/v1/api/management/pki/dashboard");

        var kpi = summary.GetProperty("kpis").EnumerateArray().Single(k => k.GetProperty("key").GetString() == "active_certificates");
        Assert.Equal(active, kpi.GetProperty("value").GetInt32());
        Assert.True(summary.GetProperty("issuanceSeries").GetProperty("totalIssuedCount").GetInt32() >= 1);
        var pebble = summary.GetProperty("topIssuingCas").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "pebble");
        Assert.True(pebble.GetProperty("issuedCount").GetInt32() >= 1);
    }

    [Fact]
    public async Task The_PKI_dashboard_pending_trend_counts_a_request_open_at_the_window_start_in_its_baseline()
    {
        var issued = await IssueServerKeyAsync("srv.pki.test");
        using var management = pki.Management();
        // Reads the pending_requests trend label. "No change" gives 0; otherwise the first
        // space-separated word is parsed as an int, so a label whose first word is 2 gives 2.
        async Task<int> PendingDeltaAsync()
        {
            var summary = await management.GetFromJsonAsync<JsonElement>("/v1/api/management/pki/dashboard");
            var label = summary.GetProperty("kpis").EnumerateArray().Single(k => k.GetProperty("key").GetString() == "pending_requests")
                .GetProperty("trend").GetProperty("label").GetString()!;
            return label.StartsWith("No change") ? 0 : int.Parse(label.Split(' ')[0]);
        }
        // Taken before the change, because other tests' requests also affect the trend.
        var before = await PendingDeltaAsync();

        // The request was made 40 days ago and completed 10 days ago: it was still open when the window began.
        await using (var db = await pki.Services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>().CreateDbContextAsync())
        {
            await db.CertificateRequests.Where(r => r.Id == issued.IdCertificateRequest).ExecuteUpdateAsync(s => s
                .SetProperty(r => r.CreatedAtUtc, DateTime.UtcNow.AddDays(-40)).SetProperty(r => r.CompletedAtUtc, DateTime.UtcNow.AddDays(-10)));
        }

        // The request is not pending now, but it now counts in the baseline at the window start,
        // so the change shown drops by exactly one. This holds only if the window start lies
        // between the two dates written above.
        Assert.Equal(before - 1, await PendingDeltaAsync());
    }
}
