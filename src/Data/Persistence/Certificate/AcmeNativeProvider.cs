/*
 * Adapts the shared certificate-authority provider contract to an ACME order client. Issuance and
 * revocation requests are copied into ACME request objects, sent through the injected client, and
 * the client's result becomes a CA outcome, with a generic message when the client reports none.
 * Capability checks come from the catalogue entry for the backend's system CA kind and the shared
 * support helper. Status reads are reported as unsupported.
 */
using AlreLio.Acme;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class AcmeNativeProvider : ICertificateAuthorityProvider
{
    private IAcmeOrderClient acmeClient;

    public AcmeNativeProvider(IAcmeOrderClient acme)
    {
        acmeClient = acme;
    }

    public CaProviderKind Kind => CaProviderKind.AcmeNative;

    public bool SupportsCertificateStatusRead => false;

    public CaProviderCapabilities ResolveCapabilities(CaProfileBackendEntity backend)
    {
        // Capabilities come from the catalogue definition chosen by the backend's system CA kind,
        // not from settings on the backend itself.
        return SystemCaCatalog.GetRequired(backend.SystemCaKind).Capabilities;
    }

    public bool Supports(
        IssuanceRequirements requirements,
        CaProviderCapabilities capabilities)
    {
        return CertificateAuthorityCapabilitySupport.Supports(requirements, capabilities);
    }

    public string DescribeUnsupported(
        IssuanceRequirements requirements,
        CaProviderCapabilities capabilities)
    {
        return CertificateAuthorityCapabilitySupport.DescribeUnsupported(requirements, capabilities);
    }

    public async Task<CaIssuanceOutcome> IssueAsync(
        CaIssuanceRequest request,
        CaProfileBackendEntity backend,
        CaProfileEntity caProfile,
        CancellationToken ct = default)
    {
        // Staging here follows the caller's request, whereas revocation takes it from the
        // catalogue definition. The contact email is taken from the binding.
        var outcome = await acmeClient.IssueAsync(
            new AcmeOrderIssueRequest
            {
                RequestId = request.RequestId,
                Binding = request.Binding,
                UseStaging = request.Staging,
                CsrPem = request.CsrPem,
                PrivateKeyPem = request.PrivateKeyPem,
                Email = request.Binding.Email
            },
            ct).ConfigureAwait(false);

        if (outcome.Succeeded)
        {
            return CaIssuanceOutcome.Ok();
        }

        // A null, empty or whitespace-only client message is replaced by the fixed text, so
        // callers always get a non-blank reason.
        return CaIssuanceOutcome.Fail(
            string.IsNullOrWhiteSpace(outcome.ErrorMessage)
                ? "The certificate authority could not issue the certificate. Review DNS providers and CA profile configuration."
                : outcome.ErrorMessage);
    }

    public Task<CaCertificateStatusOutcome> GetCertificateStatusAsync(
        CaCertificateStatusRequest request,
        CaProfileBackendEntity backend,
        CaProfileEntity caProfile,
        CancellationToken ct = default)
    {
        // Matches SupportsCertificateStatusRead being false and returns a completed task without
        // contacting the client.
        return Task.FromResult(CaCertificateStatusOutcome.Unsupported());
    }

    public async Task<CaRevocationOutcome> RevokeAsync(
        CaRevocationRequest request,
        CaProfileBackendEntity backend,
        CaProfileEntity caProfile,
        CancellationToken ct = default)
    {
        // Rejecting a blank PEM first means neither the catalogue nor the ACME client is
        // consulted.
        if (string.IsNullOrWhiteSpace(request.CertificatePem))
        {
            return CaRevocationOutcome.Fail("Certificate PEM is required for CA revocation.");
        }

        var def = SystemCaCatalog.GetRequired(backend.SystemCaKind);
        // An unrecognised or missing reason maps to null, and the revocation is still sent, just
        // without a reason code.
        var reasonCode = TryMapAcmeRevocationReason(request.RevocationReason);
        // No account email is supplied for revocation.
        var outcome = await acmeClient.RevokeAsync(
            new AcmeRevokeCertificateRequest
            {
                UseStaging = def.UseStaging,
                Email = null,
                CertificatePem = request.CertificatePem,
                Reason = reasonCode
            },
            ct).ConfigureAwait(false);

        return outcome.Succeeded
            ? CaRevocationOutcome.Ok(null)
            : CaRevocationOutcome.Fail(
                string.IsNullOrWhiteSpace(outcome.ErrorMessage)
                    ? "The certificate authority could not revoke the certificate."
                    : outcome.ErrorMessage);
    }

    /// <summary>
    /// Numbers follow the RFC 5280 CRLReason codes, where 7 is unassigned. Input is trimmed and
    /// lowercased, so " Key Compromise" or "KEY_COMPROMISE" both give 1, while null or blank gives
    /// null.
    /// </summary>
    private static int? TryMapAcmeRevocationReason(string? reason)
    {
        var r = reason?.Trim().ToLowerInvariant();
        return r switch
        {
            "key_compromise" or "key compromise" => 1,
            "ca_compromise" or "ca compromise" => 2,
            "affiliation_changed" or "affiliation changed" => 3,
            "superseded" => 4,
            "cessation_of_operation" or "cessation of operation" => 5,
            "certificate_hold" or "certificate hold" => 6,
            "remove_from_crl" or "remove from crl" => 8,
            "privilege_withdrawn" or "privilege withdrawn" => 9,
            "aa_compromise" or "aa compromise" => 10,
            "" => null,
            _ => null
        };
    }
}
