namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// An issued certificate, tied to the request, the agent and optionally a managed certificate.
/// </summary>
public sealed class CertificateEntity
{
    public Guid Id { get; set; }
    public Guid IdCertificateRequest { get; set; }
    public CertificateRequestEntity CertificateRequest { get; set; } = null!;
    public Guid IdAgent { get; set; }
    public AgentEntity Agent { get; set; } = null!;
    public Guid? IdManagedCertificate { get; set; }
    public ManagedCertificateEntity? ManagedCertificate { get; set; }
    public CertificateKeySourceKind KeySource { get; set; }
    public CertificateKeyAlgorithmKind KeyAlgorithm { get; set; }
    public string? CertificateThumbprintSha256 { get; set; }
    public string? CsrPublicKeyThumbprintSha256 { get; set; }
    public string PrimaryDNSName { get; set; } = string.Empty;
    public string StorageRelativePath { get; set; } = string.Empty;
    public string? IssuedSubjectJson { get; set; }
    public DateTime NotBeforeUtc { get; set; }
    public DateTime NotAfterUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? DeletedAt { get; set; }

    // Operational status
    public CertificateOperationalStatusKind OperationalStatusKind { get; set; }

    // Re-key forward link: this cert was superseded by IdSuccessorCertificate via SuccessorKind.
    public Guid? IdSuccessorCertificate { get; set; }
    /// <summary>
    /// A certificate can carry both a successor link and a predecessor link, forming a chain.
    /// </summary>
    public CertificateEntity? SuccessorCertificate { get; set; }
    public CertificateSuccessorKind? SuccessorKind { get; set; }

    // Re-key back link: this cert is the replacement for IdPredecessorCertificate.
    public Guid? IdPredecessorCertificate { get; set; }
    public CertificateEntity? PredecessorCertificate { get; set; }

    // Pending re-key state on the old cert awaiting confirmation/revocation.
    public Guid? IdPendingReplacementRequest { get; set; }
    /// <summary>
    /// Holds when the old certificate is due to be revoked once its replacement is in place.
    /// </summary>
    public DateTime? ScheduledRevokeAtUtc { get; set; }
    public string? PendingRevocationReason { get; set; }

    // Rekey revocation retry state (set when agent confirms but upstream CA revoke fails).
    public int RekeyRevokeAttemptCount { get; set; }
    /// <summary>
    /// The attempt count starts at 0 and the next-attempt time is null while no retry is scheduled.
    /// </summary>
    public DateTime? RekeyNextRevokeAttemptAtUtc { get; set; }
    public string? RekeyErrorMessage { get; set; }
    public DateTime? RekeyStartedAtUtc { get; set; }
}
