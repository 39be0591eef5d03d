using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Clears cached RIPE landmarks and geo estimates for router hop IPs observed on path traces between two PoPs.
/// </summary>
public interface IAtlasPopPairHopGeoResetService
{
    /// <summary>
    /// Returns the id of the queued reset task, which runs later through TryExecuteNextPendingTask.
    /// </summary>
    Task<Guid> EnqueueResetHopGeoForPopPairAsync(
        Guid fromPopId,
        Guid toPopId,
        TimeSpan? maxAge,
        int? traceRunLimit,
        string? requestedBy,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns false when no pending reset task exists.
    /// </summary>
    Task<bool> TryExecuteNextPendingTaskAsync(CancellationToken cancellationToken = default);

    bool TryExecuteNextPendingTask(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs the reset immediately rather than queuing it.
    /// </summary>
    Task<AtlasPopPairHopGeoResetResponse> ResetHopGeoForPopPairAsync(
        Guid fromPopId,
        Guid toPopId,
        TimeSpan? maxAge,
        int? traceRunLimit,
        CancellationToken cancellationToken = default);
}
