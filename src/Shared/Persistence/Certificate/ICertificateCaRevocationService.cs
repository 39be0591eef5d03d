/*
 * Declares two operations: revoking a certificate at the CA, and recording a confirmed revocation.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public interface ICertificateCaRevocationService
{
  Task<CaRevocationOutcome> PerformRevocationAtCaAsync(
    Guid certificateId,
    string revocationReason,
    CancellationToken ct = default);

  /// <summary>
  /// This method takes a CaRevocationOutcome, which is the type PerformRevocationAtCaAsync returns.
  /// </summary>
  Task<CertificateCaState> RecordConfirmedRevocationAtCaAsync(
    Guid certificateId,
    string revocationReason,
    CaRevocationOutcome outcome,
    CancellationToken ct = default);
}
