/*
 * Updates the tracking task linked to a DNS sync apply, either marking it failed with a given
 * summary or, once rollout reaches a committed terminal state, rewriting its payload, status and
 * error from that state. Each method opens its own short-lived context from the factory. It reads
 * the apply without change tracking, loads the tracking task as tracked, and saves once at the
 * end. When the apply is absent or has no tracking task, the methods return without writing
 * anything.
 */
using AlreLio.DNS.Sync;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Dns;

public sealed class DNSSyncApplyTrackingTaskService : IDNSSyncApplyTrackingTaskService
{
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
    /// <summary>
    /// Upper bound applied through Truncate to every error message stored on a tracking task.
    /// </summary>
    private const int ErrorMessageMaxLen = 4096;

    public DNSSyncApplyTrackingTaskService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        this.dbFactory = dbFactory;
    }

    public async Task MarkFailedAsync(Guid applyId, string failureSummary, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var trackId = await db.DNSSyncApplies.AsNoTracking()
            .Where(a => a.Id == applyId)
            .Select(a => a.IdTrackingAlreLioTask)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        // Covers both a missing apply row, where FirstOrDefaultAsync yields null, and an apply
        // with no tracking task id.
        if (trackId is not { } trackingTaskId)
            return;

        // FirstAsync throws if the referenced task row does not exist, so a dangling id raises an
        // exception instead of being skipped.
        var trackingTask = await db.Tasks.FirstAsync(t => t.Id == trackingTaskId, ct).ConfigureAwait(false);
        trackingTask.Status = AlreLioTaskStatus.Failed;
        trackingTask.CompletedAt = DateTime.UtcNow;
        trackingTask.ErrorMessage = Truncate(failureSummary, ErrorMessageMaxLen);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task FinalizeAfterRolloutAsync(Guid applyId, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var apply = await db.DNSSyncApplies.AsNoTracking().FirstOrDefaultAsync(a => a.Id == applyId, ct).ConfigureAwait(false);
        if (apply?.IdTrackingAlreLioTask is not { } trackId)
            return;

        var state = apply.State;
        // Any other state leaves the task untouched, so a later call can finalize it once rollout
        // ends.
        if (state is not (SyncApplyState.CommittedRolloutComplete or SyncApplyState.CommittedRolloutPartial or SyncApplyState.CommittedRolloutFailed))
            return;

        var DNSName = await db.DNSDomains.AsNoTracking().Where(d => d.Id == apply.IdDNSDomain).Select(d => d.DNSName).FirstAsync(ct).ConfigureAwait(false);
        var trackingTask = await db.Tasks.FirstAsync(t => t.Id == trackId, ct).ConfigureAwait(false);
        // The payload is rewritten for all three terminal states, and the single save below stores
        // it together with the status change.
        trackingTask.PayloadJson = DNSSyncApplyTrackingPayloadBuilder.TerminalRollout(
            applyId,
            DNSName,
            apply.SnapshotId,
            state,
            apply.DecisionCountApplied,
            apply.ProviderOpCount,
            apply.IdLinkedAlreLioTask);
        switch (state)
        {
            case SyncApplyState.CommittedRolloutComplete:
                trackingTask.Status = AlreLioTaskStatus.Completed;
                trackingTask.CompletedAt = DateTime.UtcNow;
                trackingTask.ErrorMessage = null;
                break;
            // A partial rollout is recorded as Failed, not Completed.
            case SyncApplyState.CommittedRolloutPartial:
                trackingTask.Status = AlreLioTaskStatus.Failed;
                trackingTask.CompletedAt = DateTime.UtcNow;
                trackingTask.ErrorMessage = Truncate("DNS sync rollout completed only partially (some provider operations did not succeed).", ErrorMessageMaxLen);
                break;
            case SyncApplyState.CommittedRolloutFailed:
                trackingTask.Status = AlreLioTaskStatus.Failed;
                trackingTask.CompletedAt = DateTime.UtcNow;
                trackingTask.ErrorMessage = Truncate("DNS sync rollout did not succeed.", ErrorMessageMaxLen);
                break;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the first max characters, so a 5000-character summary is cut to 4096. Expects a
    /// non-null string.
    /// </summary>
    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max];
}
