using System;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Result of asking a CA implementation for the validity of a certificate it
/// previously issued. A CA that does not track revocation returns
/// <see cref="CaCertificateStatusKind.Unsupported"/> with a successful outcome -
/// "we cannot tell" is distinct from "something went wrong contacting the CA".
/// </summary>
public sealed record CaCertificateStatusOutcome(
    bool Succeeded,
    CaCertificateStatusKind StatusKind,
    DateTime? RevokedAtUtc,
    string? RevocationReason,
    string? ErrorMessage)
{
    /// <summary>
    /// A successful lookup never carries an error message.
    /// </summary>
    public static CaCertificateStatusOutcome Ok(
        CaCertificateStatusKind statusKind,
        DateTime? revokedAtUtc = null,
        string? revocationReason = null)
        => new(true, statusKind, revokedAtUtc, revocationReason, null);

    /// <summary>
    /// Succeeded stays true: the CA answered that it cannot tell, which is distinct from a failure.
    /// </summary>
    public static CaCertificateStatusOutcome Unsupported()
        => new(true, CaCertificateStatusKind.Unsupported, null, null, null);

    /// <summary>
    /// Failure always reports Unknown status with no revocation data, so callers should check
    /// Succeeded before trusting StatusKind.
    /// </summary>
    public static CaCertificateStatusOutcome Fail(string errorMessage)
        => new(false, CaCertificateStatusKind.Unknown, null, null, errorMessage);
}
