/*
 * Read-only view of one recorded certificate for listings, combining its identity, agent, key and
 * validity data with its replacement chain. Every member is init-only, and the identity, agent,
 * key, validity and storage-path members are required, so a row is fully populated at
 * construction. Successor, predecessor, pending-replacement, revoke-schedule and rekey values are
 * nullable and stay null when not set.
 */
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public sealed class CertificateSummaryItem
{
    public required Guid Id { get; init; }
    public required Guid RequestId { get; init; }
    public required Guid AgentId { get; init; }
    public required string AgentName { get; init; }
    public required string PrimaryDNSName { get; init; }
    public required CertificateKeySourceKind KeySource { get; init; }
    public required CertificateKeyAlgorithmKind KeyAlgorithm { get; init; }
    public required DateTime NotBeforeUtc { get; init; }
    public required DateTime NotAfterUtc { get; init; }
    public required DateTime CreatedAtUtc { get; init; }
    public string? CertificateThumbprintSha256 { get; init; }

    /// <summary>
    /// CSR flows only: SHA-256 thumbprint of the DER-encoded leaf public key (SubjectPublicKeyInfo) as issued.
    /// </summary>
    public string? CsrPublicKeyThumbprintSha256 { get; init; }

    /// <summary>Persisted audit AST; may be null for rows predating issued-vs-requested persistence.</summary>
    public CsrSubjectFields? IssuedSubject { get; init; }

    /// <summary>
    /// Not required, so it takes the enum's default value when omitted.
    /// </summary>
    public CertificateOperationalStatusKind OperationalStatusKind { get; init; }
    public Guid? IdSuccessorCertificate { get; init; }
    public CertificateSuccessorKind? SuccessorKind { get; init; }
    public Guid? IdPredecessorCertificate { get; init; }
    public Guid? IdPendingReplacementRequest { get; init; }
    public DateTime? ScheduledRevokeAtUtc { get; init; }
    public DateTime? RekeyStartedAtUtc { get; init; }
    public required string StorageRelativePath { get; init; }
}
