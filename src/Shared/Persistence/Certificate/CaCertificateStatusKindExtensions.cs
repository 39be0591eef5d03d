/*
 * Both directions fall back to Unknown for anything they do not recognise.
 */
namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>Maps <see cref="CaCertificateStatusKind"/> to and from its stored text form.</summary>
public static class CaCertificateStatusKindExtensions
{
    /// <summary>
    /// Any value outside the five named members is written as "unknown", which reads back as
    /// Unknown.
    /// </summary>
    public static string ToStorageValue(this CaCertificateStatusKind kind) => kind switch
    {
        CaCertificateStatusKind.Unknown => "unknown",
        CaCertificateStatusKind.Unsupported => "unsupported",
        CaCertificateStatusKind.Valid => "valid",
        CaCertificateStatusKind.Revoked => "revoked",
        CaCertificateStatusKind.Expired => "expired",
        _ => "unknown",
    };

    /// <summary>
    /// Input is trimmed and lowercased first, so " Valid " reads as Valid. Null, empty and
    /// unrecognised text, including "unknown" itself, all reach the default and give Unknown.
    /// </summary>
    public static CaCertificateStatusKind FromStorageValue(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "unsupported" => CaCertificateStatusKind.Unsupported,
        "valid" => CaCertificateStatusKind.Valid,
        "revoked" => CaCertificateStatusKind.Revoked,
        "expired" => CaCertificateStatusKind.Expired,
        _ => CaCertificateStatusKind.Unknown,
    };
}
