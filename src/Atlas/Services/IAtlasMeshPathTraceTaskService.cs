using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Creates, queues, and advances <see cref="AtlasPathTraceTaskEntity" /> rows without waiting on agent RunTracert latency.
/// </summary>
public interface IAtlasMeshPathTraceTaskService
{
    /// <summary>
    /// Queues traces in both directions; the PoP ids and correlationId are optional.
    /// </summary>
    Task<StartAtlasMeshPathTraceResult> EnqueueBidirectionalTraceAsync(
        Guid fromAgentId,
        Guid toAgentId,
        string requestedBy,
        string trigger,
        Guid? fromPopId = null,
        Guid? toPopId = null,
        string? correlationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Legacy hook: queued manual/AI traces are removed; scheduled traces are planner-owned.
    /// </summary>
    Task<int> EnqueueScheduledInterAgentTracesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns false when no pending task was available to run.
    /// </summary>
    Task<bool> TryExecuteNextPendingTaskAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Moves a running trace forward without waiting for the agent's result.
    /// </summary>
    Task<bool> TryAdvanceRunningPathTraceTaskAsync(CancellationToken cancellationToken = default);

    bool TryExecuteNextPendingTask(CancellationToken cancellationToken = default);

    bool TryAdvanceRunningPathTraceTask(CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the agent already has an open trace task, which lets callers avoid queuing a
    /// duplicate.
    /// </summary>
    Task<bool> HasOpenPathTraceTaskForAgentAsync(Guid agentId, CancellationToken cancellationToken = default);
}
