/*
 * Bundles what a CA revocation needs to identify and revoke one certificate.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public sealed record CaRevocationRequest(
    Guid   CertificateId,
    string PrimaryDNSName,
    string CertificatePem,
    string RevocationReason);
