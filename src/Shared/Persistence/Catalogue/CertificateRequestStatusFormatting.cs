/*
 * Turns a certificate request status into the lowercase string used in JSON.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

public static class CertificateRequestStatusFormatting
{
    /// <summary>
    /// Any value not listed, including an out-of-range integer cast to the enum, falls back to
    /// "pending".
    /// </summary>
    public static string ToJsonStatus(CertificateRequestStatusKind status) =>
        status switch
        {
            CertificateRequestStatusKind.Pending => "pending",
            CertificateRequestStatusKind.Validating => "validating",
            CertificateRequestStatusKind.Issuing => "issuing",
            CertificateRequestStatusKind.Issued => "issued",
            CertificateRequestStatusKind.Failed => "failed",
            CertificateRequestStatusKind.Denied => "denied",
            _ => "pending"
        };
}
