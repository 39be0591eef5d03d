using System;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>One agent credential summary row for the certificate management layer.</summary>
public sealed class AgentCredentialRow
{
    /// <summary>Credential identifier (not the fingerprint).</summary>
    public required Guid Id { get; init; }

    public required string ThumbprintSha256 { get; init; }

    public required string PublicKeyFingerprintSha256 { get; init; }

    /// <summary>
    /// Nullable yet required: callers must set it explicitly, even when no custody profile is
    /// recorded.
    /// </summary>
    public required AgentIdentityCustodyProfileKind? CustodyProfile { get; init; }

    public required DateTime IssuedAtUtc { get; init; }

    public required DateTime NotAfterUtc { get; init; }

    /// <summary>
    /// Null while the credential has not been revoked.
    /// </summary>
    public required DateTime? RevokedAtUtc { get; init; }

    /// <summary>
    /// Null while the credential has not been replaced by a newer one.
    /// </summary>
    public required DateTime? SupersededAtUtc { get; init; }
}
