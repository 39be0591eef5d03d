namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Lifecycle of a certificate request; stored as pending, validating, issuing, issued, failed or
/// denied (unknown text reads as Pending).
/// </summary>
public enum CertificateRequestStatusKind
{
    Pending = 0,
    Validating = 1,
    Issuing = 2,
    Issued = 3,
    Failed = 4,
    Denied = 5,

    // Other spellings of the same stored values, used by the issuance services.
    Processing = Issuing,
    Succeeded = Issued,
}
