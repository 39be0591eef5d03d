/*
 * Keeps one registration-state row per DNS domain and drives RDAP refreshes through a queue of
 * task rows of type "domain.registration.refresh". The scheduled, startup and on-demand paths all
 * add tasks through EnqueueRefreshAsync, which refuses a second open task for the same domain.
 * TryExecuteNextPendingRefreshTaskAsync first returns stale Running tasks to Pending. It then
 * claims the oldest due Pending task with a conditional update and passes its id to
 * ExecuteClaimedTaskAsync. Each public method opens its own short-lived context from the factory,
 * so no tracked state is shared between calls.
 */
using AlreLio.DomainRegistration;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Refreshes the cached lifecycle state for a single domain via RDAP.
/// State writes serialise through the <c>domain.registration.refresh</c> alrelio task.
/// </summary>
public sealed partial class DomainRegistrationRefreshService : IDomainRegistrationRefreshService
{
    /// <summary>
    /// Running tasks whose StartedAt is older than this are treated as abandoned and put back to
    /// Pending by ReclaimStaleRunningTasksAsync.
    /// </summary>
    private static readonly TimeSpan StaleRunningThreshold = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Each method creates and disposes its own contexts from this factory instead of holding one
    /// for the service's lifetime.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IRegistrarRegistrationLookup _lookup;
    private readonly IRegistrationTldSupportCatalog _tldSupportCatalog;
    /// <summary>
    /// Used by EnsureStateRowAsync, and only after it has inserted a new state row.
    /// </summary>
    private readonly DomainRegistrationAlarmProducer _alarmProducer;
    /// <summary>
    /// Used when a domain's state is soft-deleted, to soft-delete open alarms raised against that
    /// domain.
    /// </summary>
    private readonly AlreLio.Shared.Persistence.IOperatorAlarmMutationService _alarmMutation;
    private readonly ILogger<DomainRegistrationRefreshService> _logger;

    public DomainRegistrationRefreshService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IRegistrarRegistrationLookup lookup,
        IRegistrationTldSupportCatalog tldSupportCatalog,
        DomainRegistrationAlarmProducer alarmProducer,
        AlreLio.Shared.Persistence.IOperatorAlarmMutationService alarmMutation,
        ILogger<DomainRegistrationRefreshService> logger)
    {
        _dbFactory = dbFactory;
        _lookup = lookup;
        _tldSupportCatalog = tldSupportCatalog;
        _alarmProducer = alarmProducer;
        _alarmMutation = alarmMutation;
        _logger = logger;
    }

    /// <summary>Base seconds between scheduled refreshes (default 24 hours).</summary>
    public static int CheckIntervalSeconds =>
        int.TryParse(
            Environment.GetEnvironmentVariable("DOMAIN_REGISTRATION_CHECK_INTERVAL_SECONDS"),
            out var value)
        && value > 0
            ? value
            : 86400;

    /// <summary>
    /// Pause between RDAP lookups while processing the pending queue (polite rate limiting).
    /// Set <c>DOMAIN_REGISTRATION_RDAP_DELAY_MS=0</c> to disable in tests.
    /// </summary>
    public static int RdapDelayMilliseconds =>
        int.TryParse(
            Environment.GetEnvironmentVariable("DOMAIN_REGISTRATION_RDAP_DELAY_MS"),
            out var value)
        && value >= 0
            ? value
            : 250;

    /// <summary>
    /// Returns early if a state row already exists, so repeated calls add no duplicate. Throws
    /// InvalidOperationException when the domain itself does not exist.
    /// </summary>
    public async Task EnsureStateRowAsync(Guid domainId, CancellationToken ct = default)
    {
        if (domainId == Guid.Empty)
            throw new ArgumentException("domainId is required.", nameof(domainId));

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        if (await db.DomainRegistrationStates.AnyAsync(s => s.IdDNSDomain == domainId, ct).ConfigureAwait(false))
            return;

        var domain = await db.DNSDomains.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == domainId, ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Domain was not found.");

        // Setting NextCheckAtUtc to now makes the new row due at once for ListDueDomainIdsAsync.
        var now = DateTime.UtcNow;
        db.DomainRegistrationStates.Add(new DomainRegistrationStateEntity
        {
            Id = Guid.NewGuid(),
            IdDNSDomain = domainId,
            TransferLockKind = "unknown",
            NextCheckAtUtc = now,
            CreatedAtUtc = now
        });
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // Runs after the insert is saved, so alarm reconciliation sees the new state row.
        await _alarmProducer
            .ReconcileRegistrationIncompleteForDomainAsync(domain.Id, domain.DNSName, ct)
            .ConfigureAwait(false);
    }

    public async Task SoftDeleteStateForDomainAsync(Guid domainId, CancellationToken ct = default)
    {
        if (domainId == Guid.Empty)
            throw new ArgumentException("domainId is required.", nameof(domainId));

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // A missing row is not an error; the method simply does nothing.
        var row = await db.DomainRegistrationStates
            .FirstOrDefaultAsync(s => s.IdDNSDomain == domainId, ct)
            .ConfigureAwait(false);
        if (row is null)
            return;

        // The row is kept and only stamped as deleted. The alarm cleanup below runs after this
        // save, under the resource kind "dns_domain".
        row.DeletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await _alarmMutation
            .SoftDeleteOpenAlarmsForResourceAsync("dns_domain", domainId, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Validates the inputs, makes sure the state row exists, queues a task, and then tries to run
    /// one pending task straight away. Throws InvalidOperationException for an unknown domain and
    /// DomainRegistrationRefreshConflictException when a refresh is already open.
    /// </summary>
    public async Task<StartDomainRegistrationRefreshResult> StartRefreshAsync(
        Guid domainId,
        string requestedBy,
        string trigger,
        string? correlationId,
        CancellationToken ct = default)
    {
        if (domainId == Guid.Empty)
            throw new ArgumentException("domainId is required.", nameof(domainId));
        if (string.IsNullOrWhiteSpace(requestedBy))
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        if (string.IsNullOrWhiteSpace(trigger))
            throw new ArgumentException("trigger is required.", nameof(trigger));

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await db.DNSDomains.AsNoTracking()
            .FirstOrDefaultAsync(d => d.Id == domainId, ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("Domain was not found.");

        // EnsureStateRowAsync uses its own context, so the state row is committed before the task
        // is queued.
        await EnsureStateRowAsync(domainId, ct).ConfigureAwait(false);

        var taskId = await EnqueueRefreshAsync(
            db,
            domain,
            requestedBy,
            trigger,
            correlationId,
            ct).ConfigureAwait(false);

        try
        {
            // The follow-up runs the oldest due task, which may belong to another domain. Its
            // failures are logged rather than rethrown, so the task already queued is still
            // reported to the caller.
            await TryExecuteNextPendingRefreshTaskAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Domain registration refresh worker follow-up after start refresh failed for domain {DomainId}.",
                domainId);
        }

        return new StartDomainRegistrationRefreshResult(domainId, taskId);
    }

    /// <summary>
    /// Returns false when nothing is due or when another worker claims the chosen task first.
    /// Returns true after the claimed task has been executed.
    /// </summary>
    public async Task<bool> TryExecuteNextPendingRefreshTaskAsync(CancellationToken ct = default)
    {
        // Runs first, so tasks abandoned in Running become candidates in this same pass.
        await ReclaimStaleRunningTasksAsync(ct).ConfigureAwait(false);

        Guid pendingId;
        // The context is disposed before the delay and the execution, so no connection is held
        // while waiting.
        await using (var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            // Only tasks due by the current time are considered, oldest CreatedAt first. Only the
            // id is read, so no tracking is needed.
            pendingId = await AlreLioTaskExecutionScheduling.WhereDueForExecution(
                    db.Tasks
                        .AsNoTracking()
                        .Where(t =>
                            t.TaskType == "domain.registration.refresh"
                            && t.Status == AlreLioTaskStatus.Pending),
                    DateTime.UtcNow)
                .OrderBy(t => t.CreatedAt)
                .Select(t => t.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            // FirstOrDefaultAsync on a Guid projection yields Guid.Empty when no row matches.
            if (pendingId == Guid.Empty)
                return false;

            var utcNow = DateTime.UtcNow;
            // The claim can fail if another worker claimed the task between the select above and
            // this update.
            if (!await TryClaimPendingTaskAsync(db, pendingId, utcNow, ct).ConfigureAwait(false))
                return false;
        }

        // The pause comes after the claim and before the lookup. It is 250 ms by default and
        // skipped entirely when the setting is 0.
        if (RdapDelayMilliseconds > 0)
            await Task.Delay(RdapDelayMilliseconds, ct).ConfigureAwait(false);

        await ExecuteClaimedTaskAsync(pendingId, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Each due domain goes through StartRefreshAsync, so every successful enqueue also runs up to
    /// one pending task.
    /// </summary>
    public async Task EnqueueDueScheduledRefreshesAsync(int batchSize, CancellationToken ct = default)
    {
        if (batchSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(batchSize));

        var domainIds = await ListDueDomainIdsAsync(batchSize, ct).ConfigureAwait(false);

        foreach (var domainId in domainIds)
        {
            // This check sits outside the try. A cancellation caught as a generic exception inside
            // StartRefreshAsync is only logged, and the loop stops here on the next pass.
            ct.ThrowIfCancellationRequested();
            try
            {
                await StartRefreshAsync(domainId, "system", "scheduled", null, ct)
                    .ConfigureAwait(false);
            }
            catch (DomainRegistrationRefreshConflictException)
            {
                // Already enqueued by another path.
            }
            catch (InvalidOperationException ex)
            {
                _logger.LogDebug(ex, "Skipping scheduled domain registration refresh enqueue for domain {DomainId}.", domainId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Scheduled domain registration refresh enqueue failed for domain {DomainId}.", domainId);
            }
        }
    }

    /// <summary>
    /// Uses one context for the whole pass and calls EnqueueRefreshAsync directly. It therefore
    /// neither creates state rows nor runs any task; it only queues them.
    /// </summary>
    public async Task EnqueueStartupReconciliationRefreshesAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Loads every non-deleted state row together with its domain, since the TLD and the
        // refresh decision are derived from both.
        var rows = await db.DomainRegistrationStates
            .Include(s => s.DNSDomain)
            .Where(s => s.DeletedAt == null)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        if (rows.Count == 0)
            return;

        var enqueued = 0;
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            var tld = DomainRegistrationStartupReconciliation.ExtractTld(row);
            // Rows with no recognisable TLD are skipped without a refresh.
            if (tld is null)
                continue;

            var isManagedTld = await _tldSupportCatalog.IsManagedTldAsync(tld, ct).ConfigureAwait(false);
            // Whether the TLD is managed is fetched per row and passed in, so NeedsRefresh itself
            // does no I/O.
            if (!DomainRegistrationStartupReconciliation.NeedsRefresh(row, isManagedTld))
                continue;

            try
            {
                await EnqueueRefreshAsync(db, row.DNSDomain, "system", "startup", null, ct)
                    .ConfigureAwait(false);
                // Counts only tasks actually inserted. Conflicts are not counted.
                enqueued++;
            }
            catch (DomainRegistrationRefreshConflictException)
            {
                // Already enqueued by another path.
            }
        }

        if (enqueued > 0)
        {
            _logger.LogInformation(
                "Enqueued {Count} domain.registration.refresh task(s) for startup reconciliation.",
                enqueued);
        }
    }

    /// <summary>
    /// Uses the caller's context and saves at once, so the task is visible to workers on return.
    /// The payload carries the domain id, name and trigger for the executor.
    /// </summary>
    private static async Task<Guid> EnqueueRefreshAsync(
        AlreLioDbContext db,
        DNSDomainEntity domain,
        string requestedBy,
        string trigger,
        string? correlationId,
        CancellationToken ct)
    {
        if (await HasOpenRefreshTaskAsync(db, domain.Id, ct).ConfigureAwait(false))
        {
            throw new DomainRegistrationRefreshConflictException(
                "A registration refresh is already queued or running for this domain.");
        }

        var now = DateTime.UtcNow;
        var taskId = Guid.NewGuid();
        var payload = new DomainRegistrationRefreshTaskPayload
        {
            DomainId = domain.Id,
            DNSName = domain.DNSName,
            Trigger = trigger
        };

        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = taskId,
            TaskType = "domain.registration.refresh",
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = requestedBy.Trim(),
            PayloadJson = payload.ToJson(),
            CreatedAt = now,
            CorrelationId = correlationId
        });

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return taskId;
    }

    /// <summary>
    /// Finds open refresh tasks by matching the domain id inside each task's payload JSON, because
    /// the task table has no domain column.
    /// </summary>
    private static Task<bool> HasOpenRefreshTaskAsync(
        AlreLioDbContext db,
        Guid domainId,
        CancellationToken ct) =>
        AlreLio.Data.Persistence.Tasks.AlreLioOpenTaskLookup.HasOpenTaskByPayloadJsonAsync(
            db,
            "domain.registration.refresh",
            json => AlreLio.Data.Persistence.Tasks.AlreLioOpenTaskLookup.PayloadJsonContainsGuid(
                json,
                domainId),
            ct);

    /// <summary>
    /// Example: at 12:00 the cutoff is 11:45, so a task started at 11:40 goes back to Pending while
    /// one started at 11:50 stays Running. Rows with no StartedAt are never touched.
    /// </summary>
    private async Task ReclaimStaleRunningTasksAsync(CancellationToken ct)
    {
        var staleBefore = DateTime.UtcNow.Subtract(StaleRunningThreshold);
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var staleQuery = db.Tasks.Where(t =>
            t.TaskType == "domain.registration.refresh"
            && t.Status == AlreLioTaskStatus.Running
            && t.StartedAt != null
            && t.StartedAt < staleBefore);

        int reclaimed;
        try
        {
            // A single bulk update clears StartedAt so the task looks freshly pending when it is
            // next claimed.
            reclaimed = await staleQuery.ExecuteUpdateAsync(s =>
                s.SetProperty(t => t.Status, AlreLioTaskStatus.Pending)
                    .SetProperty(t => t.StartedAt, (DateTime?)null),
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            // Used when the provider cannot run a bulk update: the matching rows are loaded,
            // changed through tracking and saved once.
            var stale = await staleQuery.ToListAsync(ct).ConfigureAwait(false);
            foreach (var task in stale)
            {
                task.Status = AlreLioTaskStatus.Pending;
                task.StartedAt = null;
            }

            reclaimed = stale.Count;
            if (reclaimed > 0)
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        if (reclaimed > 0)
        {
            _logger.LogWarning(
                "Reclaimed {Count} stale running domain.registration.refresh task(s) back to pending.",
                reclaimed);
        }
    }

    /// <summary>
    /// Fills the batch first with state rows whose check time has passed, earliest first. Any slots
    /// left go to domains that have no state row at all.
    /// </summary>
    private async Task<List<Guid>> ListDueDomainIdsAsync(int batchSize, CancellationToken ct)
    {
        var utcNow = DateTime.UtcNow;
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var due = await db.DomainRegistrationStates.AsNoTracking()
            .Where(s => s.NextCheckAtUtc != null && s.NextCheckAtUtc <= utcNow)
            .OrderBy(s => s.NextCheckAtUtc ?? DateTime.MinValue)
            .Select(s => s.IdDNSDomain)
            .Take(batchSize)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Example: with batchSize 10 and 7 due rows, up to 3 domains without state rows are added.
        var remaining = batchSize - due.Count;
        if (remaining > 0)
        {
            var missingState = await db.DNSDomains.AsNoTracking()
                .Where(d => !db.DomainRegistrationStates.Any(s => s.IdDNSDomain == d.Id))
                .OrderBy(d => d.DNSName)
                .Select(d => d.Id)
                .Take(remaining)
                .ToListAsync(ct)
                .ConfigureAwait(false);

            due.AddRange(missingState);
        }

        // Removes any id that appears in both lists.
        return due.Distinct().ToList();
    }

    /// <summary>
    /// Moves a task from Pending to Running only if it is still Pending and due. A changed row
    /// count above zero means this caller won the claim.
    /// </summary>
    private static async Task<bool> TryClaimPendingTaskAsync(
        AlreLioDbContext db,
        Guid pendingId,
        DateTime startedAt,
        CancellationToken ct)
    {
        try
        {
            // The status check inside the update makes the claim atomic, so two workers cannot
            // both start the same task.
            return await db.Tasks
                .Where(t =>
                    t.Id == pendingId
                    && t.Status == AlreLioTaskStatus.Pending
                    && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt))
                .ExecuteUpdateAsync(s => s
                        .SetProperty(t => t.Status, AlreLioTaskStatus.Running)
                        .SetProperty(t => t.StartedAt, startedAt)
                        .SetProperty(t => t.ErrorMessage, (string?)null),
                    ct)
                .ConfigureAwait(false) > 0;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            // This fallback re-reads the row with the same conditions and then saves through
            // tracking. It returns false when the task has already been taken or is not yet due.
            var refreshed = await db.Tasks.FirstOrDefaultAsync(
                    t => t.Id == pendingId
                         && t.Status == AlreLioTaskStatus.Pending
                         && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt),
                    ct)
                .ConfigureAwait(false);

            if (refreshed is null)
                return false;

            refreshed.Status = AlreLioTaskStatus.Running;
            refreshed.StartedAt = startedAt;
            // Clears any error left over from an earlier failed run of this task.
            refreshed.ErrorMessage = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return true;
        }
    }

    /// <summary>
    /// Replaces the task's payload with the result JSON and marks it Completed. The task must be
    /// tracked by the context that is passed in.
    /// </summary>
    private static async Task CompleteTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string payloadJson,
        CancellationToken ct)
    {
        task.PayloadJson = payloadJson;
        task.Status = AlreLioTaskStatus.Completed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = null;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the error after passing it through SanitizeTaskError. PayloadJson is left as it was.
    /// </summary>
    private static async Task FailTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string errorMessage,
        CancellationToken ct)
    {
        task.Status = AlreLioTaskStatus.Failed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = AlreLio.Shared.Api.ManagementApiErrors.SanitizeTaskError(errorMessage);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Synchronous worker drive for tests. Prefer <see cref="TryExecuteNextPendingRefreshTaskAsync"/>.</summary>
    public bool TryExecuteNextPendingRefreshTask(CancellationToken ct = default) =>
        AlreLio.Shared.Hosting.SyncOverAsync.Run(
            () => TryExecuteNextPendingRefreshTaskAsync(ct));

    /// <summary>Synchronous due enqueue for tests. Prefer <see cref="EnqueueDueScheduledRefreshesAsync"/>.</summary>
    public void EnqueueDueScheduledRefreshes(int batchSize, CancellationToken ct = default) =>
        AlreLio.Shared.Hosting.SyncOverAsync.Run(
            () => EnqueueDueScheduledRefreshesAsync(batchSize, ct));
}
