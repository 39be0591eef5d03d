using AlreLio.Shared.Persistence;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Crash recovery for host start: interrupted tasks, active measurements, queued RIPE path traces.
/// </summary>
public interface IAtlasStartupReconciliationService
{
    /// <summary>
    /// progress is optional; returns a nullable status string.
    /// </summary>
    Task<string?> ReconcileAfterHostStartAsync(
        ITaskCycleProgress? progress = null,
        CancellationToken cancellationToken = default);

    void ReconcileAfterHostStart(CancellationToken cancellationToken = default);
}
