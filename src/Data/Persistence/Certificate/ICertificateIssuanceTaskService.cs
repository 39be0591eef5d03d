using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>Persists ISSUE/RENEW/REKEY <see cref="AlreLioTaskEntity"/> rows and runs them in the background worker.</summary>
public interface ICertificateIssuanceTaskService
{
    /// <summary>
    /// Adds the row to the caller's context and returns its id without saving, so the caller's save
    /// commits it with the request change.
    /// </summary>
    Guid EnqueuePendingTask(
            AlreLioDbContext db,
            CertificateRequestEntity request,
            string requestedBy,
            string correlationId,
            CertificateIssueTaskTriggerKind trigger);

    /// <summary>
    /// Returns false when no pending task was found, which lets a worker loop stop draining.
    /// </summary>
    Task<bool> TryExecuteNextPendingAsync(CancellationToken ct = default);

    /// <inheritdoc cref="TryExecuteNextPendingAsync"/>
    bool TryExecuteNextPending(CancellationToken ct = default);

    /// <summary>
    /// Ensures a <see cref="CertificateIssueTaskTriggerKind.Orphan"/> pending task exists for an open request.
    /// Creates an aggregate CERTIFICATE_ISSUE task on first use and appends request tasks. No-op when a pending request task already triggers work.
    /// </summary>
    Task EnsurePendingTaskForOrphanRequestAsync(Guid requestId, CancellationToken ct = default);

    /// <summary>
    /// Closes the issue task tied to the request once its work has reached an end state.
    /// </summary>
    Task FinalizeIssueTaskForRequestAsync(Guid requestId, CancellationToken ct = default);
}
