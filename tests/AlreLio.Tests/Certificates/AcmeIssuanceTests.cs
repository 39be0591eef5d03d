/*
 * The tests resolve IAcmeOrderClient and IAcmeStoragePaths from the pebble host's services.
 * IssueAsync sends an order with a fresh RequestId under parent acme.test and derives the expected
 * path storage/certificates/primary/requestId/fullchain.pem. The tests then check the written
 * files, the revocation status that PebblePeer reports, and the error text of a failed order.
 */
using System.Security.Cryptography.X509Certificates;
using AlreLio.Acme;
using AlreLio.Shared.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Certificates;

/// <summary>Native ACME issuance and revocation through IAcmeOrderClient as the start registers it, against pebble.</summary>
public sealed class AcmeIssuanceTests(PebbleHostFactory factory) : IClassFixture<PebbleHostFactory>
{
    private IAcmeOrderClient Acme => factory.Services.GetRequiredService<IAcmeOrderClient>();

    private async Task<(AcmeOrderOutcome Outcome, string FullChainPath)> IssueAsync(string primary, params string[] sans)
    {
        var requestId = Guid.NewGuid();
        var outcome = await Acme.IssueAsync(new AcmeOrderIssueRequest
        {
            RequestId = requestId,
            UseStaging = false,
            Binding = new EffectiveTlsCertificate
            {
                PrimaryDNSName = primary,
                ParentDNSDomainName = "acme.test",
                SubjectAlternativeNames = [.. sans],
                Email = "ops@acme.test",
            },
        });
        var root = factory.Services.GetRequiredService<IAcmeStoragePaths>().GetResolvedStoragePath();
        // The request id is formatted as "D", the hyphenated form, to match the folder the client
        // writes to.
        return (outcome, Path.Combine(root, "certificates", primary, requestId.ToString("D"), "fullchain.pem"));
    }

    [Fact]
    public async Task A_certificate_for_two_names_is_issued_and_written_to_storage()
    {
        var (outcome, fullChain) = await IssueAsync("www.acme.test", "api.acme.test");

        Assert.True(outcome.Succeeded, outcome.ErrorMessage);
        using var cert = X509Certificate2.CreateFromPem(File.ReadAllText(fullChain));
        var sans = cert.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single().EnumerateDnsNames();
        // The names are sorted, so the check does not depend on their order in the extension.
        Assert.Equal(["api.acme.test", "www.acme.test"], sans.Order());
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(fullChain)!, "privkey.pem")));
    }

    [Fact]
    public async Task An_issued_certificate_is_revoked_at_the_CA()
    {
        var (issued, fullChain) = await IssueAsync("revoke.acme.test");
        Assert.True(issued.Succeeded, issued.ErrorMessage);
        // The PEM is read before revocation because it is both the revoke input and the source of
        // the serial number checked at pebble.
        var pem = File.ReadAllText(fullChain);

        var outcome = await Acme.RevokeAsync(new AcmeRevokeCertificateRequest { CertificatePem = pem, UseStaging = false, Reason = 4 });

        Assert.True(outcome.Succeeded, outcome.ErrorMessage);
        using var cert = X509Certificate2.CreateFromPem(pem);
        Assert.Equal("Revoked", await PebblePeer.CertificateStatusAsync(cert.SerialNumber));
    }

    [Fact]
    public async Task An_order_failing_validation_ends_in_the_formatted_failure()
    {
        var (outcome, fullChain) = await IssueAsync("no-txt.acme.test");

        Assert.False(outcome.Succeeded);
        Assert.StartsWith("ACME authorization for no-txt.acme.test is invalid:", outcome.ErrorMessage);
        // A failed order leaves no full-chain file at the path that a successful order would
        // write.
        Assert.False(File.Exists(fullChain));
    }
}
