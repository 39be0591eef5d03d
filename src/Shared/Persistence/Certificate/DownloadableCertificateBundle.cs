/*
 * Init-only metadata for a certificate offered for download, keyed by request id. Key source and
 * algorithm are optional and take their enum defaults, unlike the required name and timestamps.
 */
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public sealed class DownloadableCertificateBundle
{
    public required Guid RequestId { get; init; }
    public required string PrimaryDNSName { get; init; }
    public required DateTime NotAfterUtc { get; init; }
    public required DateTime CreatedAtUtc { get; init; }
    public CertificateKeySourceKind KeySource { get; init; }
    public CertificateKeyAlgorithmKind KeyAlgorithm { get; init; }
    public CsrSubjectFields? IssuedSubject { get; init; }
    public string? CertificateThumbprintSha256 { get; init; }
}
