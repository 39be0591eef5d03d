using System.Collections.Generic;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// An agent record; Status is serialized as "active" or "revoked".
/// </summary>
public sealed class AgentEntity
{
    public Guid Id { get; set; }

    /// <summary>Display name (distinct from slug helper when set).</summary>
    public string Name { get; set; } = string.Empty;

    public string? Description { get; set; }

    public AgentAccessStatus Status { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    /// <summary>
    /// Null until the agent is first seen.
    /// </summary>
    public DateTime? LastSeenAtUtc { get; set; }

    public string? LastSeenIp { get; set; }

    /// <summary>Latest heartbeat TPM PKCS#11 device flag; null when never reported.</summary>
    public bool? TpmPkcs11ReportedAvailable { get; set; }

    /// <summary>Latest heartbeat TPM seal-parent flag; null when never reported.</summary>
    public bool? TpmSealReportedAvailable { get; set; }

    /// <summary>UTC deadline to finish first bootstrap after enrollment; null when not awaiting finish-setup.</summary>
    public DateTime? SetupFailedAtUtc { get; set; }

    /// <summary>
    /// Collections start empty, not null, so callers can add without a null check.
    /// </summary>
    public ICollection<AgentCredentialEntity> Credentials { get; set; } = new List<AgentCredentialEntity>();

    public ICollection<AgentEnrollmentTokenEntity> EnrollmentTokens { get; set; } = new List<AgentEnrollmentTokenEntity>();

    public AgentIdentityCustodyProfileKind? IdentityCustodyProfile { get; set; }
    public string? PublicKeyFingerprintSha256 { get; set; }
    public string? NodeFingerprint { get; set; }
    public AgentAttestationStatusKind? AttestationStatus { get; set; }
    /// <summary>
    /// Plain int, so it defaults to 0 when never set.
    /// </summary>
    public int PolicyVersion { get; set; }
    public DateTime? DeletedAt { get; set; }
}
