/*
 * Tracks each DNS domain's DNSSEC status in a state row and refreshes it through queued tasks of
 * type "domain.dnssec.refresh". StartRefreshAsync checks its inputs, makes sure a state row
 * exists, refuses a second open task for the same domain, saves a pending task and then tries to
 * run one pending task inline. TryExecuteNextPendingRefreshTaskAsync first returns stale running
 * tasks to pending, then claims the oldest due pending task with a conditional update, waits a
 * configurable delay and executes it. Execution writes the lookup result or error to the state
 * row, reconciles alarms from that row, and marks the task completed or failed.
 * EnqueueDueScheduledRefreshesAsync feeds the queue from due state rows and from domains that have
 * no state row yet, and each step opens its own short-lived DbContext from the factory.
 */
using System.Text.Json;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Domain;

public sealed class DomainDnssecRefreshService : IDomainDnssecRefreshService
{
    /// <summary>
    /// Running refresh tasks whose StartedAt is older than this are treated as abandoned and reset
    /// to pending, so a worker that stopped mid-task does not leave the task running and never
    /// retried.
    /// </summary>
    private static readonly TimeSpan StaleRunningThreshold = TimeSpan.FromMinutes(15);

    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IDomainDnssecLookup _lookup;
    private readonly DomainDnssecAlarmProducer _alarmProducer;
    private readonly IOperatorAlarmMutationService _alarmMutation;
    private readonly ILogger<DomainDnssecRefreshService> _logger;

    public DomainDnssecRefreshService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IDomainDnssecLookup lookup,
        DomainDnssecAlarmProducer alarmProducer,
        IOperatorAlarmMutationService alarmMutation,
        ILogger<DomainDnssecRefreshService> logger)
    {
        _dbFactory = dbFactory;
        _lookup = lookup;
        _alarmProducer = alarmProducer;
        _alarmMutation = alarmMutation;
        _logger = logger;
    }

    /// <summary>
    /// Read from the environment on every access. An unset, unparsable, zero or negative value
    /// falls back to 86400 seconds, so "3600" schedules hourly checks and "0" gives daily ones.
    /// </summary>
    public static int CheckIntervalSeconds =>
        int.TryParse(Environment.GetEnvironmentVariable("DOMAIN_DNSSEC_CHECK_INTERVAL_SECONDS"), out var capMin)
        && capMin > 0
            ? capMin
            : 86400;

    /// <summary>
    /// Zero is accepted and turns the delay off. A negative or unparsable value falls back to 250
    /// ms.
    /// </summary>
    public static int QueryDelayMilliseconds =>
        int.TryParse(Environment.GetEnvironmentVariable("DOMAIN_DNSSEC_QUERY_DELAY_MS"), out var delayMs) && delayMs >= 0
            ? delayMs
            : 250;

    /// <summary>
    /// Idempotent: if a state row for the domain already exists it returns without changes.
    /// Otherwise it requires the domain to exist and inserts a row with kind "unknown" and
    /// NextCheckAtUtc set to now, so the scheduler treats the domain as due at once.
    /// </summary>
    public async Task EnsureStateRowAsync(Guid domainId, CancellationToken ct = default)
    {
        if (domainId == Guid.Empty)
        {
            throw new ArgumentException("domainId is required.", nameof(domainId));
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        if (await db.DomainDnssecStates.AnyAsync(s => s.IdDNSDomain == domainId, ct).ConfigureAwait(false))
        {
            return;
        }

        var domainExists = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.Id == domainId, ct).ConfigureAwait(false) is not null;
        if (!domainExists)
        {
            throw new InvalidOperationException("Domain was not found.");
        }

        var now = DateTime.UtcNow;
        db.DomainDnssecStates.Add(
            new DomainDnssecStateEntity
            {
                Id = Guid.NewGuid(),
                IdDNSDomain = domainId,
                DnssecKind = "unknown",
                LookupSourceKind = "authoritative_dns",
                NextCheckAtUtc = now,
                CreatedAtUtc = now,
            });
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing when the domain has no state row. Otherwise the row's deletion time is saved
    /// first, and only then are the open alarms recorded for the domain under the resource kind
    /// "dns_domain" soft-deleted.
    /// </summary>
    public async Task SoftDeleteStateForDomainAsync(Guid domainId, CancellationToken ct = default)
    {
        if (domainId == Guid.Empty)
        {
            throw new ArgumentException("domainId is required.", nameof(domainId));
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var state = await db.DomainDnssecStates.FirstOrDefaultAsync(s => s.IdDNSDomain == domainId, ct).ConfigureAwait(false);
        if (state is null)
        {
            return;
        }

        state.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await _alarmMutation.SoftDeleteOpenAlarmsForResourceAsync("dns_domain", domainId, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Steps run in a fixed order: argument checks, domain lookup, state row creation, conflict
    /// check, then task insert. EnsureStateRowAsync uses its own context, while the conflict check
    /// and the insert share the context opened here. The returned task id refers to a task that may
    /// still be pending.
    /// </summary>
    public async Task<StartDomainDnssecRefreshResult> StartRefreshAsync(
        Guid domainId,
        string requestedBy,
        string trigger,
        string? correlationId,
        CancellationToken ct = default)
    {
        if (domainId == Guid.Empty)
        {
            throw new ArgumentException("domainId is required.", nameof(domainId));
        }

        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        }

        if (string.IsNullOrWhiteSpace(trigger))
        {
            throw new ArgumentException("trigger is required.", nameof(trigger));
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.Id == domainId, ct).ConfigureAwait(false);
        if (domain is null)
        {
            throw new InvalidOperationException("Domain was not found.");
        }

        // Runs before the conflict check so that even a rejected request leaves the domain with a
        // state row the scheduler can see.
        await EnsureStateRowAsync(domainId, ct).ConfigureAwait(false);

        if (await HasOpenRefreshTaskAsync(db, domainId, ct).ConfigureAwait(false))
        {
            throw new DomainDnssecRefreshConflictException("A DNSSEC refresh is already queued or running for this domain.");
        }

        var now = DateTime.UtcNow;
        var taskId = Guid.NewGuid();
        // The domain id and name are captured now, so the task carries the name as it was when the
        // task was queued.
        var payload = new DomainDnssecRefreshTaskPayload
        {
            DomainId = domain.Id,
            DNSName = domain.DNSName,
            Trigger = trigger,
        };

        db.Tasks.Add(
            new AlreLioTaskEntity
            {
                Id = taskId,
                TaskType = "domain.dnssec.refresh",
                Status = AlreLioTaskStatus.Pending,
                RequestedBy = requestedBy.Trim(),
                PayloadJson = payload.ToJson(),
                CreatedAt = now,
                CorrelationId = correlationId,
            });
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // Tries to run one pending task right away. Because selection is oldest-first, this may
        // execute an earlier task rather than the one just saved. Errors are logged and swallowed
        // so the caller still receives the task id, and the saved task remains for a later pass.
        try
        {
            await TryExecuteNextPendingRefreshTaskAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Domain DNSSEC refresh worker follow-up after start refresh failed for domain {DomainId}.", domainId);
        }

        return new StartDomainDnssecRefreshResult(domainId, taskId);
    }

    /// <summary>
    /// Returns true only when a task was claimed and executed. It returns false when nothing is
    /// due, or when the chosen task was claimed elsewhere between selection and the claim.
    /// </summary>
    public async Task<bool> TryExecuteNextPendingRefreshTaskAsync(CancellationToken ct = default)
    {
        await ReclaimStaleRunningTasksAsync(ct).ConfigureAwait(false);

        Guid pendingId;
        {
            // The inner block disposes this context before the delay and the execution, so no
            // connection is held while waiting.
            await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            // Among pending refresh tasks that pass the shared due-for-execution filter at the
            // current time, the oldest by CreatedAt wins. FirstOrDefaultAsync yields Guid.Empty
            // when there is none.
            pendingId = await AlreLioTaskExecutionScheduling
                .WhereDueForExecution(
                    db.Tasks
                        .AsNoTracking()
                        .Where(t =>
                            t.TaskType == "domain.dnssec.refresh"
                            && t.Status == AlreLioTaskStatus.Pending),
                    DateTime.UtcNow)
                .OrderBy(t => t.CreatedAt)
                .Select(t => t.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            if (pendingId == Guid.Empty)
            {
                return false;
            }

            var startedAt = DateTime.UtcNow;
            if (!await TryClaimPendingTaskAsync(db, pendingId, startedAt, ct).ConfigureAwait(false))
            {
                return false;
            }
        }

        // The pause comes after the claim and before the DNS lookup, which spaces out successive
        // queries.
        if (QueryDelayMilliseconds > 0)
        {
            await Task.Delay(QueryDelayMilliseconds, ct).ConfigureAwait(false);
        }

        // Exceptions raised before the lookup's own try block, such as cancellation or database
        // errors, propagate to the caller while the task stays running until it is reclaimed as
        // stale.
        await ExecuteClaimedTaskAsync(pendingId, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// batchSize must be positive. Each listed domain goes through StartRefreshAsync, which may
    /// also execute one pending task inline, so a batch can run up to batchSize lookups, each
    /// preceded by the query delay.
    /// </summary>
    public async Task EnqueueDueScheduledRefreshesAsync(int batchSize, CancellationToken ct = default)
    {
        if (batchSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(batchSize));
        }

        var domainIds = await ListDueDomainIdsAsync(batchSize, ct).ConfigureAwait(false);
        foreach (var domainId in domainIds)
        {
            // Cancellation is checked between domains. A cancellation raised inside
            // StartRefreshAsync is caught and logged by the general handler below and then stops
            // the loop here on the next domain.
            ct.ThrowIfCancellationRequested();
            try
            {
                await StartRefreshAsync(domainId, "system", "scheduled", correlationId: null, ct).ConfigureAwait(false);
            }
            catch (DomainDnssecRefreshConflictException)
            {
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogDebug(ex, "Skipping scheduled domain DNSSEC refresh enqueue for domain {DomainId}.", domainId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Scheduled domain DNSSEC refresh enqueue failed for domain {DomainId}.", domainId);
            }
        }
    }

    /// <summary>
    /// First takes state rows whose NextCheckAtUtc is null or past, with null sorted first as
    /// DateTime.MinValue and then the earliest due. Any remaining capacity is filled with domains
    /// that have no state row, in name order. For example, a batch of 10 with 7 due rows adds at
    /// most 3 such domains.
    /// </summary>
    private async Task<List<Guid>> ListDueDomainIdsAsync(int batchSize, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var utcNow = DateTime.UtcNow;

        var due = await db.DomainDnssecStates
            .AsNoTracking()
            .Where(s => s.NextCheckAtUtc == null || s.NextCheckAtUtc <= utcNow)
            .OrderBy(s => s.NextCheckAtUtc ?? DateTime.MinValue)
            .Select(s => s.IdDNSDomain)
            .Take(batchSize)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var remaining = batchSize - due.Count;
        if (remaining > 0)
        {
            var missingStateDomainIds = await db.DNSDomains
                .AsNoTracking()
                .Where(d => !db.DomainDnssecStates.Any(s => s.IdDNSDomain == d.Id))
                .OrderBy(d => d.DNSName)
                .Select(d => d.Id)
                .Take(remaining)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            due.AddRange(missingStateDomainIds);
        }

        // Distinct keeps a domain from being started twice if it appears in both lists.
        return due.Distinct().ToList();
    }

    /// <summary>
    /// A missing task is ignored. An unreadable payload or a missing domain fails the task without
    /// touching DNSSEC state. A missing state row is created through EnsureStateRowAsync in its own
    /// context and then reloaded here, so this context tracks it.
    /// </summary>
    private async Task ExecuteClaimedTaskAsync(Guid taskId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        if (task is null)
        {
            return;
        }

        DomainDnssecRefreshTaskPayload payload;
        try
        {
            payload = DomainDnssecRefreshTaskPayload.Deserialize(task.PayloadJson);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Domain DNSSEC refresh task {TaskId} has invalid payload.", taskId);
            await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
            return;
        }

        var domain = await db.DNSDomains.AsNoTracking().FirstOrDefaultAsync(d => d.Id == payload.DomainId, ct).ConfigureAwait(false);
        if (domain is null)
        {
            await FailTaskAsync(db, task, "Domain was not found.", ct).ConfigureAwait(false);
            return;
        }

        var state = await db.DomainDnssecStates.Include(s => s.DNSDomain).FirstOrDefaultAsync(s => s.IdDNSDomain == payload.DomainId, ct).ConfigureAwait(false);
        if (state is null)
        {
            await EnsureStateRowAsync(payload.DomainId, ct).ConfigureAwait(false);
            state = await db.DomainDnssecStates.Include(s => s.DNSDomain).FirstAsync(s => s.IdDNSDomain == payload.DomainId, ct).ConfigureAwait(false);
        }

        var now = DateTime.UtcNow;
        try
        {
            // On success the state row is saved before alarms are reconciled from it, and the task
            // is completed with a payload that carries the resulting model state.
            var lookup = await _lookup.LookupAsync(domain.DNSName, ct).ConfigureAwait(false);
            state.DnssecKind = lookup.DnssecKind;
            state.HasDnskey = lookup.HasDnskey;
            state.HasDs = lookup.HasDs;
            state.LookupSourceKind = lookup.LookupSourceKind;
            state.LastCheckedAtUtc = now;
            state.LastCheckError = null;
            // A successful check schedules the next one a full interval later, for example after
            // 86400 seconds by default.
            state.NextCheckAtUtc = now.AddSeconds(CheckIntervalSeconds);

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await _alarmProducer.ReconcileFromStateRowAsync(state, ct).ConfigureAwait(false);

            var modelState = await DomainDnssecStateQuery.ToModelAsync(state, db, ct).ConfigureAwait(false);
            await CompleteTaskAsync(db, task, payload.WithResult(modelState).ToJson(), ct).ConfigureAwait(false);
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogDebug(ex, "Domain DNSSEC refresh task {TaskId} failed for domain {DomainId}.", taskId, payload.DomainId);
            state.LastCheckedAtUtc = now;
            state.LastCheckError = ex.Message;
            // Failures retry sooner: with the default 86400 seconds the next check comes after
            // 3600 seconds, while an interval of 600 stays at 600.
            state.NextCheckAtUtc = now.AddSeconds(Math.Min(CheckIntervalSeconds, 3600));

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await _alarmProducer.ReconcileFromStateRowAsync(state, ct).ConfigureAwait(false);
            await FailTaskAsync(db, task, ex.Message, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Domain DNSSEC refresh task {TaskId} failed for domain {DomainId}.", taskId, payload.DomainId);
            state.LastCheckedAtUtc = now;
            // Other exceptions are logged as errors, and only a fixed message is stored, so
            // exception details do not reach the state row or the task.
            state.LastCheckError = "DNSSEC check could not be completed.";
            state.NextCheckAtUtc = now.AddSeconds(Math.Min(CheckIntervalSeconds, 3600));

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await _alarmProducer.ReconcileFromStateRowAsync(state, ct).ConfigureAwait(false);
            await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Open tasks are found by scanning the payload JSON of refresh tasks for the domain id. Which
    /// statuses count as open is decided by the shared lookup helper.
    /// </summary>
    private static Task<bool> HasOpenRefreshTaskAsync(AlreLioDbContext db, Guid domainId, CancellationToken ct)
    {
        return AlreLioOpenTaskLookup.HasOpenTaskByPayloadJsonAsync(
            db,
            "domain.dnssec.refresh",
            json => AlreLioOpenTaskLookup.PayloadJsonContainsGuid(json, domainId),
            ct);
    }

    /// <summary>
    /// Sets stale running tasks back to pending and clears StartedAt so they can be claimed again.
    /// For example, with the check at 12:00, a task started at 11:40 is reclaimed, while one
    /// started at 11:50 is left alone.
    /// </summary>
    private async Task ReclaimStaleRunningTasksAsync(CancellationToken ct)
    {
        var staleBefore = DateTime.UtcNow.Subtract(StaleRunningThreshold);
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var staleQuery = db.Tasks.Where(t =>
            t.TaskType == "domain.dnssec.refresh"
            && t.Status == AlreLioTaskStatus.Running
            && t.StartedAt != null
            && t.StartedAt < staleBefore);

        int reclaimed;
        try
        {
            reclaimed = await staleQuery
                .ExecuteUpdateAsync(
                    s => s.SetProperty(t => t.Status, AlreLioTaskStatus.Pending)
                        .SetProperty(t => t.StartedAt, (DateTime?)null),
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            var staleTasks = await staleQuery.ToListAsync(ct).ConfigureAwait(false);
            foreach (var task in staleTasks)
            {
                task.Status = AlreLioTaskStatus.Pending;
                task.StartedAt = null;
            }

            reclaimed = staleTasks.Count;
            if (reclaimed > 0)
            {
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
        }

        if (reclaimed > 0)
        {
            _logger.LogWarning("Reclaimed {Count} stale running domain.dnssec.refresh task(s) back to pending.", reclaimed);
        }
    }

    /// <summary>
    /// The claim works as a compare-and-set: only a row that is still pending and due moves to
    /// running, so when two workers race for one id only one of them sees updated &gt; 0. Any
    /// earlier ErrorMessage is cleared as part of the claim.
    /// </summary>
    private static async Task<bool> TryClaimPendingTaskAsync(
        AlreLioDbContext db,
        Guid pendingId,
        DateTime startedAt,
        CancellationToken ct)
    {
        try
        {
            var updated = await db.Tasks
                .Where(t => t.Id == pendingId
                    && t.Status == AlreLioTaskStatus.Pending
                    && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt))
                .ExecuteUpdateAsync(
                    s => s.SetProperty(t => t.Status, AlreLioTaskStatus.Running)
                        .SetProperty(t => t.StartedAt, startedAt)
                        .SetProperty(t => t.ErrorMessage, (string?)null),
                    ct)
                .ConfigureAwait(false);
            return updated > 0;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            var task = await db.Tasks.FirstOrDefaultAsync(
                t => t.Id == pendingId
                    && t.Status == AlreLioTaskStatus.Pending
                    && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt),
                ct).ConfigureAwait(false);
            if (task is null)
            {
                return false;
            }

            task.Status = AlreLioTaskStatus.Running;
            task.StartedAt = startedAt;
            task.ErrorMessage = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return true;
        }
    }

    /// <summary>
    /// Replaces the stored payload with the one that carries the result, and clears any error
    /// message.
    /// </summary>
    private static async Task CompleteTaskAsync(AlreLioDbContext db, AlreLioTaskEntity task, string payloadJson, CancellationToken ct)
    {
        task.PayloadJson = payloadJson;
        task.Status = AlreLioTaskStatus.Completed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = null;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    private static async Task FailTaskAsync(AlreLioDbContext db, AlreLioTaskEntity task, string errorMessage, CancellationToken ct)
    {
        task.Status = AlreLioTaskStatus.Failed;
        task.CompletedAt = DateTime.UtcNow;
        // Messages are passed through SanitizeTaskError before they are stored on the task.
        task.ErrorMessage = ManagementApiErrors.SanitizeTaskError(errorMessage);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocking wrapper for callers that cannot await. It returns the same value as the async
    /// version.
    /// </summary>
    public bool TryExecuteNextPendingRefreshTask(CancellationToken ct = default)
    {
        return SyncOverAsync.Run(() => TryExecuteNextPendingRefreshTaskAsync(ct));
    }

    /// <summary>
    /// Blocking wrapper around EnqueueDueScheduledRefreshesAsync with the same argument rules.
    /// </summary>
    public void EnqueueDueScheduledRefreshes(int batchSize, CancellationToken ct = default)
    {
        SyncOverAsync.Run(() => EnqueueDueScheduledRefreshesAsync(batchSize, ct));
    }
}
