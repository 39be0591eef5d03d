using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Hosting;
using Microsoft.EntityFrameworkCore;
namespace AlreLio.Data.Persistence.Host;

public sealed class TaskRetentionService : ITaskRetentionService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly TaskRetentionOptions _options;

    public TaskRetentionService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        TaskRetentionOptions options)
    {
        _dbFactory = dbFactory;
        _options = options;
    }

    public async Task<TaskRetentionCycleResult> RunCycleAsync(CancellationToken ct = default)
    {
        // A zero or negative retention turns the cycle off: nothing is read or changed, and every
        // count comes back as 0.
        if (_options.EventRetentionDays <= 0)
            return new TaskRetentionCycleResult(0, 0, 0, 0, 0);

        // Everything is compared against this one UTC instant. With 30 days, a task that completed
        // 31 days ago is expired, and one that completed 29 days ago is kept.
        var cutoff = DateTime.UtcNow.AddDays(-_options.EventRetentionDays);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Atomic: phase-1 (cascade tombstones) + phase-2 (hard-delete tombstones) + phase-3
        // (hard-delete expired tasks). A mid-cycle crash would otherwise leave a currently-active
        // task with tombstoned audits/applies that never re-cascade in the next cycle (since the
        // task isn't tombstoned yet).
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        // ---- Phase 1: cascade to still-active tombstoned rows ----
        // We collect the expired task IDs first so that rows tombstoned THIS cycle are
        // already caught.
        await SoftDeleteRelatedForExpiredTasksAsync(db, cutoff, ct).ConfigureAwait(false);

        // ---- Phase 2: hard-delete tombstone-only artefacts ----
        var (auditDeleted, opsDeleted, appliesDeleted, decisionsDeleted) =
            await HardDeleteTombstonesAsync(db, cutoff, ct).ConfigureAwait(false);

        // ---- Phase 3: hard-delete expired tasks ----
        var tasksPurged = await HardDeleteExpiredTasksAsync(db, cutoff, ct).ConfigureAwait(false);

        // Any exception before this line leaves the transaction uncommitted, and disposing it
        // rolls back all three phases together.
        await tx.CommitAsync(ct).ConfigureAwait(false);

        return new TaskRetentionCycleResult(
            TasksPurged: tasksPurged,
            OperatorAuditLogsHardDeleted: auditDeleted,
            DNSZoneApplyOpsHardDeleted: opsDeleted,
            DNSSyncAppliesHardDeleted: appliesDeleted,
            DNSSyncApplyDecisionsHardDeleted: decisionsDeleted);
    }

    /// <summary>
    /// This only sets DeletedAt. The rows are physically removed by the later phases once their
    /// CreatedAt is older than the cutoff.
    /// </summary>
    private static async Task SoftDeleteRelatedForExpiredTasksAsync(
        AlreLioDbContext db, DateTime cutoff, CancellationToken ct)
    {
        // A single timestamp is used so every row tombstoned in this cycle carries the same
        // DeletedAt.
        var now = DateTime.UtcNow;
        // This filter must stay identical to the one in HardDeleteExpiredTasksAsync. Otherwise a
        // task could be hard-deleted without its related rows having been tombstoned first.
        var tasks = await db.Tasks
            .AsNoTracking()
            .Where(t => t.Status == AlreLioTaskStatus.Completed
                     || t.Status == AlreLioTaskStatus.Failed
                     || t.Status == AlreLioTaskStatus.Failed)
            .Where(t => (t.CompletedAt ?? t.CreatedAt) < cutoff)
            .Select(t => new { t.Id, t.CorrelationId })
            .ToListAsync(ct).ConfigureAwait(false);

        // With no expired tasks there is nothing to cascade, so no UPDATE statements are issued.
        if (tasks.Count == 0) return;

        // Materialize IDs in C#, then run EF-generated UPDATEs keyed by the IDs.
        var taskIdSet = tasks.Select(t => t.Id).ToList();
        // Blank correlation ids are dropped so they cannot match audit rows that have an empty or
        // whitespace id.
        var correlationIds = tasks
            .Select(t => t.CorrelationId)
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Distinct()
            .ToList();

        // 1a. DNS sync applies (linked AND/OR tracking task id matches an expired task).
        await db.DNSSyncApplies
            .Where(a => a.DeletedAt == null
                     && ((a.IdLinkedAlreLioTask   != null && taskIdSet.Contains(a.IdLinkedAlreLioTask.Value))
                      || (a.IdTrackingAlreLioTask != null && taskIdSet.Contains(a.IdTrackingAlreLioTask.Value))))
            .ExecuteUpdateAsync(s => s.SetProperty(a => a.DeletedAt, now), ct).ConfigureAwait(false);

        // 1a-aux. Load the tombstoned apply IDs of the expired tasks so the dependent dispatch
        // ops + audit logs that don't carry their own `IdLinkedAlreLioTask` (zone-apply ops
        // and operator audit logs) can cascade through their `IdDNSSyncApply` FK.
        var tombstonedApplyIds = await db.DNSSyncApplies
            .AsNoTracking()
            .Where(a => a.DeletedAt != null
                     && ((a.IdLinkedAlreLioTask   != null && taskIdSet.Contains(a.IdLinkedAlreLioTask.Value))
                      || (a.IdTrackingAlreLioTask != null && taskIdSet.Contains(a.IdTrackingAlreLioTask.Value))))
            .Select(a => a.Id)
            .ToListAsync(ct).ConfigureAwait(false);

        // This ID list also includes applies that were tombstoned in earlier cycles, because it
        // selects on DeletedAt != null. Their ops and audit logs are still swept up here.
        if (tombstonedApplyIds.Count > 0)
        {
            // 1b. Zone-apply ops rooted under those applies.
            await db.DNSZoneApplyOps
                .Where(o => o.DeletedAt == null && tombstonedApplyIds.Contains(o.IdDNSSyncApply))
                .ExecuteUpdateAsync(s => s.SetProperty(o => o.DeletedAt, now), ct).ConfigureAwait(false);

            // 1c. Operator audit logs tied to those applies — these may not carry the task
            //     id directly (the apply-error audit log points at the apply, the task is its
            //     owner via apply.IdLinkedAlreLioTask). Without this cascade those audit
            //     rows would keep referencing an apply whose task has been hard-deleted.
            await db.OperatorAuditLogs
                .Where(a => a.DeletedAt == null
                         && a.IdDNSSyncApply != null
                         && tombstonedApplyIds.Contains(a.IdDNSSyncApply.Value))
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.DeletedAt, now), ct).ConfigureAwait(false);
        }

        // 1d. Operator audit logs tied directly to the expired tasks (CorrelationId match).
        if (correlationIds.Count > 0)
        {
            // This can overlap with 1c. The DeletedAt == null guard keeps an already tombstoned
            // row's timestamp unchanged.
            await db.OperatorAuditLogs
                .Where(a => a.DeletedAt == null && a.CorrelationId != null && correlationIds.Contains(a.CorrelationId))
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.DeletedAt, now), ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Age is judged by CreatedAt, not DeletedAt. A row tombstoned earlier in this same cycle is
    /// therefore removed immediately if it was created before the cutoff.
    /// </summary>
    private static async Task<(int auditDeleted, int opsDeleted, int appliesDeleted, int decisionsDeleted)> HardDeleteTombstonesAsync(
        AlreLioDbContext db, DateTime cutoff, CancellationToken ct)
    {
        // IgnoreQueryFilters makes rows hidden by global query filters still match here.
        var auditDeleted = await db.OperatorAuditLogs
            .IgnoreQueryFilters()
            .Where(a => a.DeletedAt != null && a.CreatedAt < cutoff)
            .ExecuteDeleteAsync(ct).ConfigureAwait(false);

        var opsDeleted = await db.DNSZoneApplyOps
            .IgnoreQueryFilters()
            .Where(o => o.DeletedAt != null && o.CreatedAt < cutoff)
            .ExecuteDeleteAsync(ct).ConfigureAwait(false);

        // The IDs are collected first so that dependent decisions and ops can be deleted before
        // the applies they reference through IdDNSSyncApply.
        var applyIds = await db.DNSSyncApplies
            .IgnoreQueryFilters()
            .Where(a => a.DeletedAt != null && a.CreatedAt < cutoff)
            .Select(a => a.Id)
            .ToListAsync(ct).ConfigureAwait(false);

        // When there are no applies to remove, decisions are not touched and both of those counts
        // are 0.
        if (applyIds.Count == 0)
            return (auditDeleted, opsDeleted, 0, 0);

        var decisionsDeleted = await db.DNSSyncApplyDecisions
            .IgnoreQueryFilters()
            .Where(d => applyIds.Contains(d.IdDNSSyncApply))
            .ExecuteDeleteAsync(ct).ConfigureAwait(false);

        // This removes every op under the purged applies, whatever its own DeletedAt or age. These
        // rows are not added to opsDeleted.
        await db.DNSZoneApplyOps
            .IgnoreQueryFilters()
            .Where(o => applyIds.Contains(o.IdDNSSyncApply))
            .ExecuteDeleteAsync(ct).ConfigureAwait(false);

        var appliesDeleted = await db.DNSSyncApplies
            .IgnoreQueryFilters()
            .Where(a => applyIds.Contains(a.Id))
            .ExecuteDeleteAsync(ct).ConfigureAwait(false);

        return (auditDeleted, opsDeleted, appliesDeleted, decisionsDeleted);
    }

    /// <summary>
    /// This runs last, after the rows that point at these tasks have been handled. Tasks are
    /// deleted regardless of DeletedAt.
    /// </summary>
    private static async Task<int> HardDeleteExpiredTasksAsync(
        AlreLioDbContext db, DateTime cutoff, CancellationToken ct)
    {
        return await db.Tasks
            .Where(t => t.Status == AlreLioTaskStatus.Completed
                     || t.Status == AlreLioTaskStatus.Failed
                     || t.Status == AlreLioTaskStatus.Failed)
            .Where(t => (t.CompletedAt ?? t.CreatedAt) < cutoff)
            .ExecuteDeleteAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// This is a blocking wrapper over RunCycleAsync, with the same transaction and results.
    /// </summary>
    public TaskRetentionCycleResult RunCycle(CancellationToken ct = default)
    {
        return SyncOverAsync.Run(() => RunCycleAsync(ct));
    }
}
