/*
 * Updates a sync apply's tracking task: mark it failed with a summary, or finalize it after
 * rollout.
 */
namespace AlreLio.DNS.Sync;

public interface IDNSSyncApplyTrackingTaskService
{
    Task MarkFailedAsync(Guid applyId, string failureSummary, CancellationToken ct = default);

    Task FinalizeAfterRolloutAsync(Guid applyId, CancellationToken ct = default);
}
