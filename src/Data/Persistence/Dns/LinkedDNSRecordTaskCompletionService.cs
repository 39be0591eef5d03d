/*
 * Records the outcome of a DNS sync apply on the task row it links to. Each call opens its own
 * context from the factory and reads the apply without tracking. It then loads the task with
 * tracking, so that status edits are written by a single SaveChangesAsync. One path maps committed
 * apply states to Completed or Failed. The other marks the task Failed with a caller's summary,
 * whatever the apply state.
 */
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>
/// Moves the alrelio task linked to a DNS sync apply into a terminal state. Every path is a
/// silent no-op when the apply, its link or the task row is missing.
/// </summary>
public sealed class LinkedDNSRecordTaskCompletionService : ILinkedDNSRecordTaskCompletionService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public LinkedDNSRecordTaskCompletionService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task FinalizeLinkedTaskForTerminalApplyAsync(Guid applyId, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        DNSSyncApplyEntity? apply = await db.DNSSyncApplies.AsNoTracking().FirstOrDefaultAsync(a => a.Id == applyId, ct).ConfigureAwait(false);
        if (apply is null)
        {
            return;
        }

        // An empty Guid counts as no link, just like null.
        if (apply.IdLinkedAlreLioTask is null || apply.IdLinkedAlreLioTask == Guid.Empty)
        {
            return;
        }

        // This query is tracked so the assignments below are detected and saved.
        AlreLioTaskEntity? row = await db.Tasks.FirstOrDefaultAsync(t => t.Id == apply.IdLinkedAlreLioTask.Value, ct).ConfigureAwait(false);
        if (row is null)
        {
            return;
        }

        // Any state not listed reaches default and returns before saving, leaving the task
        // untouched.
        switch (apply.State)
        {
            case SyncApplyState.CommittedNoRollout:
            case SyncApplyState.CommittedRolloutComplete:
                row.Status = AlreLioTaskStatus.Completed;
                row.CompletedAt = DateTime.UtcNow;
                row.ErrorMessage = null;
                break;
            case SyncApplyState.CommittedRolloutPartial:
            case SyncApplyState.CommittedRolloutFailed:
                row.Status = AlreLioTaskStatus.Failed;
                row.CompletedAt = DateTime.UtcNow;
                // Partial rollouts get a fixed message. Failed ones use FailureReason or a
                // fallback, cut to 4096 characters.
                row.ErrorMessage = apply.State == SyncApplyState.CommittedRolloutPartial
                    ? "DNS sync rollout completed only partially (some provider operations did not succeed)."
                    : Truncate(apply.FailureReason ?? "DNS sync apply did not complete successfully.", 4096);
                break;
            default:
                return;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task FailLinkedTaskOnApplyCommitFailureAsync(Guid applyId, string failureSummary, CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Only the link id is projected. A missing apply also yields null, so it takes the same
        // early return as an unlinked one.
        Guid? linkedId = await db.DNSSyncApplies.AsNoTracking().Where(a => a.Id == applyId)
            .Select(a => a.IdLinkedAlreLioTask).FirstOrDefaultAsync(ct).ConfigureAwait(false);
        if (linkedId is null || linkedId == Guid.Empty)
        {
            return;
        }

        AlreLioTaskEntity? row = await db.Tasks.FirstOrDefaultAsync(t => t.Id == linkedId.Value, ct).ConfigureAwait(false);
        if (row is null)
        {
            return;
        }

        // Status is overwritten without checking its current value.
        row.Status = AlreLioTaskStatus.Failed;
        row.CompletedAt = DateTime.UtcNow;
        row.ErrorMessage = Truncate(failureSummary, 4096);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Length is counted in UTF-16 code units. For example, a 5000-character message keeps its
    /// first 4096, while a 100-character one is returned unchanged.
    /// </summary>
    private static string Truncate(string s, int max)
        => s.Length <= max ? s : s[..max];
}
