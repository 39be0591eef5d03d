using AlreLio.Background;
using AlreLio.Data;
using AlreLio.DNS.Sync;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Persistence;

/// <summary>
/// Closes sync-apply tickets that never left <see cref="SyncApplyState.Accepted"/>: the request that
/// accepted them died before the committed phase ran, so they become
/// <see cref="SyncApplyState.FailedOrphan"/> and are audited once.
/// </summary>
public sealed class DNSSyncApplyOrphanJanitorService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    ISyncApplyAuditPublisher syncAudit,
    ILogger<DNSSyncApplyOrphanJanitorService> logger) : IDNSSyncApplyOrphanJanitorService
{
    public void RunOnce(TimeSpan threshold, CancellationToken ct = default) =>
        SyncOverAsync.Run(() => RunOnceAsync(threshold, ct));

    private async Task RunOnceAsync(TimeSpan threshold, CancellationToken ct)
    {
        var cutoff = DateTime.UtcNow - threshold;
        List<Guid> orphaned = new();
        await using (var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            var stale = await db.DNSSyncApplies
                .Where(a => a.State == SyncApplyState.Accepted && a.DeletedAt == null && a.CreatedAt < cutoff)
                .ToListAsync(ct)
                .ConfigureAwait(false);
            foreach (var apply in stale)
            {
                apply.State = SyncApplyState.FailedOrphan;
                apply.FailureReason = "Ticket remained in accepted state beyond the janitor threshold.";
                orphaned.Add(apply.Id);
            }

            if (orphaned.Count == 0)
                return;

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        logger.LogWarning("Marked {Count} DNS sync apply ticket(s) older than {Threshold} as orphaned.", orphaned.Count, threshold);
        // The state change is saved first, so a failed audit write never leaves a ticket Accepted.
        foreach (var applyId in orphaned)
            await syncAudit.PublishOrphanAsync(applyId, ct).ConfigureAwait(false);
    }
}
