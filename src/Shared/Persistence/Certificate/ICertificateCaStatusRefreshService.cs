/*
 * Declares starting a CA status refresh for one certificate, running the next pending refresh
 * task, and enqueuing due scheduled refreshes in batches of a given size.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public interface ICertificateCaStatusRefreshService
{
  Task<StartCertificateCaStatusRefreshResult> StartRefreshAsync(
    Guid certificateId,
    string? requestedBy,
    string trigger,
    string? correlationId,
    CancellationToken ct = default);

  /// <summary>
  /// Each of the two async worker members has a synchronous twin below with the same parameters and
  /// an unwrapped result.
  /// </summary>
  Task<bool> TryExecuteNextPendingRefreshTaskAsync(CancellationToken ct = default);

  Task EnqueueDueScheduledRefreshesAsync(int batchSize, CancellationToken ct = default);

  bool TryExecuteNextPendingRefreshTask(CancellationToken ct = default);

  void EnqueueDueScheduledRefreshes(int batchSize, CancellationToken ct = default);
}
