using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>Deployment rows for one host suitable for <c>certificates.json</c> after the server filters non deployable records.</summary>
public sealed record ClientCertificateManifestSlice(
    string PrimaryDNSName,
    CertificateEntity DeployableCertificate,
    /// <summary>Any CA status row for the host (may be revoked).</summary>
    CertificateEntity LatestCertificate,
    string LatestCaStatusKind);
