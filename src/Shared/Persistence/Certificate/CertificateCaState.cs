/*
 * Stores the CA status of one certificate, with revocation details and when its status was last
 * and next checked.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public sealed record CertificateCaState(
    Guid     Id,
    Guid     CertificateId,
    Guid?    IdCaProfileBackend,
    string   ProviderKind,
    string   StatusKind,
    DateTime? RevokedAtUtc,
    string?  RevocationReason,
    DateTime? LastCheckedAtUtc,
    string?  LastCheckError,
    DateTime? NextCheckAtUtc,
    DateTime  CreatedAtUtc);
