using AlreLio.Shared.Persistence;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Runs hostname + RTT-fingerprint device clustering as a tracked task cycle.
/// </summary>
public interface IAtlasHopDeviceClusterReconcileCycleService
{
    /// <summary>
    /// Reports progress through the task cycle and returns a nullable status string.
    /// </summary>
    Task<string?> RunReconcileCycleAsync(
        ITaskCycleProgress progress,
        int batchSize,
        CancellationToken cancellationToken = default);
}
