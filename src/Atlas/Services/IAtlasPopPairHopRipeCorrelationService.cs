namespace AlreLio.Atlas.Services;

/// <summary>
/// Queues RIPE Atlas Ping + ASN measurements to correlate newly discovered mesh path hops
/// between two PoPs with triangulation landmarks.
/// </summary>
public interface IAtlasPopPairHopRipeCorrelationService
{
    /// <summary>
    /// Needs both trace ids, outbound and return, so that hops from both directions are correlated.
    /// </summary>
    Task EnqueueAfterPathTraceAsync(
        Guid sourceAgentId,
        Guid targetAgentId,
        Guid outboundTraceId,
        Guid returnTraceId,
        string? requestedBy,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts the next queued correlation and returns false when none is queued.
    /// </summary>
    Task<bool> TryExecuteNextPendingTaskAsync(CancellationToken cancellationToken = default);

    bool TryExecuteNextPendingTask(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns how many running correlations were advanced.
    /// </summary>
    Task<int> TryAdvanceRunningCorrelationTasksAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Advances running correlations and starts the next queued one.
    /// </summary>
    Task AdvanceRipeObservationsAsync(CancellationToken cancellationToken = default);
}
