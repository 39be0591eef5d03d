/*
 * Trigger labels for CA status refreshes, and the status values of a CA-side certificate check.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public static class CertificateCaStatusRefreshTriggerKind
{
    public const string Scheduled = "scheduled";
    public const string Manual = "manual";
}

public enum CaCertificateStatusKind
{
    Unknown = 0,
    Unsupported = 1,
    Valid = 2,
    Revoked = 3,
    Expired = 4
}
