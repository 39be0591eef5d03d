using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Operational state of an issued certificate (status_kind); storage spellings live in
/// <see cref="CertificateOperationalStatusKindExtensions"/>.
/// </summary>
[JsonConverter(typeof(CertificateOperationalStatusKindJsonConverter))]
public enum CertificateOperationalStatusKind
{
    Ok = 0,
    PendingRevocation = 1,
    Revoked = 2,
    PendingRekeyIssuance = 3,
    PendingRekeyRevocation = 4,
    RekeyFailed = 5,

    // Other spellings of the same stored values, used by the rekey and revoke services.
    Active = Ok,
    ReKeyPending = PendingRekeyIssuance,
    OperationFailed = RekeyFailed,
}
