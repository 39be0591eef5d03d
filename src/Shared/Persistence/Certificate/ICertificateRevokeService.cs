/*
 * Declares starting a certificate revoke and running the next pending revoke task, with both async
 * and synchronous worker variants.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public interface ICertificateRevokeService
{
  /// <summary>
  /// Every argument except certificateId is nullable, including the revocation reason.
  /// </summary>
  Task<StartCertificateRevokeResult> StartRevokeAsync(
    Guid certificateId,
    string? revocationReason,
    string? requestedBy,
    string? correlationId,
    CancellationToken ct = default);

  Task<bool> TryExecuteNextPendingRevokeTaskAsync(CancellationToken ct = default);

  bool TryExecuteNextPendingRevokeTask(CancellationToken ct = default);
}
