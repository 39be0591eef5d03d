/*
 * Maps CertificateOperationalStatusKind to snake_case storage strings and back, leniently in both
 * directions. An unlisted enum value is written as "ok", and a null or unrecognised string reads
 * as Ok. Two predicates group the revocation and re-key states.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public static class CertificateOperationalStatusKindExtensions
{
    public static string ToStorageValue(this CertificateOperationalStatusKind kind)
        => kind switch
        {
            CertificateOperationalStatusKind.Ok => "ok",
            CertificateOperationalStatusKind.PendingRevocation => "pending_revocation",
            CertificateOperationalStatusKind.Revoked => "revoked",
            CertificateOperationalStatusKind.PendingRekeyIssuance => "pending_rekey_issuance",
            CertificateOperationalStatusKind.PendingRekeyRevocation => "pending_rekey_revocation",
            CertificateOperationalStatusKind.RekeyFailed => "rekey_failed",
            _ => "ok",
        };

    /// <summary>
    /// Example: null makes the switch input null, which hits the default arm and gives Ok. "
    /// Pending_Revocation " gives PendingRevocation. "ok" has no arm of its own and reaches Ok
    /// through the default.
    /// </summary>
    public static CertificateOperationalStatusKind FromStorageValue(string? value)
        => value?.Trim().ToLowerInvariant() switch
        {
            "pending_revocation" => CertificateOperationalStatusKind.PendingRevocation,
            "revoked" => CertificateOperationalStatusKind.Revoked,
            "pending_rekey_issuance" => CertificateOperationalStatusKind.PendingRekeyIssuance,
            "pending_rekey_revocation" => CertificateOperationalStatusKind.PendingRekeyRevocation,
            "rekey_failed" => CertificateOperationalStatusKind.RekeyFailed,
            _ => CertificateOperationalStatusKind.Ok,
        };

    /// <summary>
    /// RekeyFailed is not counted here. Only the two in-progress re-key states return true.
    /// </summary>
    public static bool IsPendingRekey(this CertificateOperationalStatusKind kind)
        => kind is CertificateOperationalStatusKind.PendingRekeyIssuance
            or CertificateOperationalStatusKind.PendingRekeyRevocation;

    /// <summary>
    /// PendingRekeyRevocation returns false here, even though it also concerns revocation.
    /// </summary>
    public static bool IsRevokedOrPendingRevocation(this CertificateOperationalStatusKind kind)
        => kind is CertificateOperationalStatusKind.PendingRevocation
            or CertificateOperationalStatusKind.Revoked;
}
