/*
 * Holds one credential issued to an agent, linked by IdAgent. It records the credential's SHA-256
 * thumbprint, issue and expiry times, and nullable revocation, supersession and deletion
 * timestamps.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AgentCredentialEntity
{
    public Guid Id { get; set; }

    public Guid IdAgent { get; set; }

    /// <summary>
    /// The null! initialiser only silences nullable warnings. The reference stays null until it is
    /// assigned or loaded.
    /// </summary>
    public AgentEntity Agent { get; set; } = null!;

    public string ThumbprintSha256 { get; set; } = string.Empty;

    public DateTime NotAfterUtc { get; set; }

    public DateTime IssuedAtUtc { get; set; }

    public DateTime? RevokedAtUtc { get; set; }

    public DateTime? SupersededAtUtc { get; set; }

    /// <summary>SHA-256 over the credential's SubjectPublicKeyInfo. 37.1.</summary>
    public string? PublicKeyFingerprintSha256 { get; set; }

    /// <summary>Custody profile recorded at credential issuance. 37.1.</summary>
    public AgentIdentityCustodyProfileKind? CustodyProfile { get; set; }

    public DateTime? DeletedAt { get; set; }
}
