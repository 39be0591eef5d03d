using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Payload produced after agents finish CSR, generated key, local key, or supplier-mediated certificate flows.
/// </summary>
public sealed class RecordCertificateRequest
{
    /// <summary>
    /// The required members must be set at construction. The thumbprint, subject and managed
    /// certificate link are optional and may be null.
    /// </summary>
    public required Guid RequestId { get; init; }
    public required Guid AgentId { get; init; }
    public Guid? ManagedCertificateId { get; init; }
    public required string PrimaryDNSName { get; init; }
    public required CertificateKeySourceKind KeySource { get; init; }
    public required CertificateKeyAlgorithmKind KeyAlgorithm { get; init; }
    /// <summary>
    /// Relative to the storage root. This type does not fix the base it resolves against.
    /// </summary>
    public required string StorageRelativePath { get; init; }
    public required DateTime NotBeforeUtc { get; init; }
    public required DateTime NotAfterUtc { get; init; }
    /// <summary>
    /// SHA-256 of the issued certificate, which is different from the CSR public key thumbprint
    /// below.
    /// </summary>
    public string? CertificateThumbprintSha256 { get; init; }
    /// <summary>
    /// CSR flows only: SHA-256 thumbprint of the DER-encoded leaf public key (SubjectPublicKeyInfo) as issued,
    /// for post-mortem linkage. Null for local/generated key flows or imports that omit it; server does not recompute.
    /// </summary>
    public string? CsrPublicKeyThumbprintSha256 { get; init; }
    /// <summary>Persisted issuance audit only; the client CSR is authoritative for key material.</summary>
    public CsrSubjectFields? IssuedSubject { get; init; }
}
