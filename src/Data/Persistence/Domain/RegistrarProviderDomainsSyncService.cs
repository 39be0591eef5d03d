/*
 * Runs registrar domain inventory syncs as rows in the shared task table, keeping one open sync
 * per registrar provider. StartSyncAsync checks its inputs, confirms the provider exists, enqueues
 * a Pending task and then tries to run the next due task straight away.
 * TryExecuteNextPendingSyncTaskAsync first returns stale Running tasks to Pending, then claims the
 * oldest due Pending task with a conditional update and executes it. Execution decrypts the
 * provider's API key, lists domains through OpenSRS, passes the names to the observation service
 * and records the outcome on both the provider row and the task row. Scheduled runs are enqueued
 * for providers whose next sync time is null or already past, and every outcome sets a new next
 * time.
 */
using System.Threading;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.DomainRegistration.OpenSrs;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Domain;

public sealed class RegistrarProviderDomainsSyncService : IRegistrarProviderDomainsSyncService
{
    /// <summary>
    /// Running sync tasks whose StartedAt is older than this are put back to Pending by
    /// ReclaimStaleRunningTasksAsync, so a run that never finished can be claimed again.
    /// </summary>
    private static readonly TimeSpan StaleRunningThreshold = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Each method creates its own short-lived context from this factory instead of sharing one
    /// context across calls.
    /// </summary>
    private IDbContextFactory<AlreLioDbContext> dbFactory;

    private ICatalogueRegistrarProviderMutationService catalogue;

    private IOpenSrsClient openSrsClient;

    private IRegistrarProviderDomainObservationService observationService;

    private ILogger<RegistrarProviderDomainsSyncService> logger;

    public RegistrarProviderDomainsSyncService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        ICatalogueRegistrarProviderMutationService catalogue,
        IOpenSrsClient openSrsClient,
        IRegistrarProviderDomainObservationService observationService,
        ILogger<RegistrarProviderDomainsSyncService> logger)
    {
        this.dbFactory = dbFactory;
        this.catalogue = catalogue;
        this.openSrsClient = openSrsClient;
        this.observationService = observationService;
        this.logger = logger;
    }

    /// <summary>
    /// Read from the environment on every access. A missing, non-numeric, zero or negative value
    /// falls back to 3600, so "900" gives 900 while "-5" or "abc" gives 3600.
    /// </summary>
    public static int SyncIntervalSeconds
    {
        get
        {
            string raw = Environment.GetEnvironmentVariable("REGISTRAR_PROVIDER_DOMAINS_SYNC_INTERVAL_SECONDS");

            if (!int.TryParse(raw, out int seconds) || seconds <= 0)
                return 3600;

            return seconds;
        }
    }

    /// <summary>
    /// Throws ArgumentException for an empty provider id or blank requestedBy or trigger,
    /// InvalidOperationException for an unknown provider, and the conflict exception from
    /// EnqueueSyncAsync when a sync is already open.
    /// </summary>
    public async Task<StartRegistrarProviderDomainsSyncResult> StartSyncAsync(
        Guid providerId,
        string requestedBy,
        string trigger,
        string? correlationId,
        CancellationToken ct = default)
    {
        if (providerId == Guid.Empty)
            throw new ArgumentException("providerId is required.", nameof(providerId));

        if (string.IsNullOrWhiteSpace(requestedBy))
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));

        if (string.IsNullOrWhiteSpace(trigger))
            throw new ArgumentException("trigger is required.", nameof(trigger));

        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // An untracked existence check is enough here, because the provider is only loaded for
        // editing later, inside the execution step.
        bool exists = await db.RegistrarProviders
            .AsNoTracking()
            .FirstOrDefaultAsync(p => p.Id == providerId, ct)
            .ConfigureAwait(false) is not null;

        if (!exists)
            throw new InvalidOperationException("Registrar provider was not found.");

        // The task is saved before any execution starts, so the returned id refers to a stored
        // task even if the follow-up run below fails.
        Guid taskId = await EnqueueSyncAsync(db, providerId, requestedBy, trigger, correlationId, ct).ConfigureAwait(false);

        // The follow-up run is best effort: it executes the oldest due task, which may not be the
        // one just enqueued, and any exception, cancellation included, is only logged.
        try
        {
            await TryExecuteNextPendingSyncTaskAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Registrar provider domains sync worker follow-up after start sync failed for provider {ProviderId}.", providerId);
        }

        return new StartRegistrarProviderDomainsSyncResult(providerId, taskId);
    }

    /// <summary>
    /// Returns true only when this call claimed a task and ran it. It returns false when nothing is
    /// due, or when another worker changed the task between the read and the claim.
    /// </summary>
    public async Task<bool> TryExecuteNextPendingSyncTaskAsync(CancellationToken ct = default)
    {
        // Reclaiming first makes tasks from abandoned runs eligible in this same pass.
        await ReclaimStaleRunningTasksAsync(ct).ConfigureAwait(false);

        Guid pendingId;

        await using (AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            DateTime now = DateTime.UtcNow;

            // The lookup is untracked and takes no lock; if no row matches, FirstOrDefaultAsync
            // yields Guid.Empty, which is checked below.
            pendingId = await db.Tasks
                .AsNoTracking()
                .Where(t => t.TaskType == "registrar_provider.domains.sync" && t.Status == AlreLioTaskStatus.Pending)
                .WhereDueForExecution(now)
                .OrderBy(t => t.CreatedAt)
                .Select(t => t.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            if (pendingId == Guid.Empty)
                return false;

            DateTime startedAt = DateTime.UtcNow;

            // The read above and the claim are separate steps, so the claim is a conditional
            // update that can find the task no longer Pending.
            if (!await TryClaimPendingTaskAsync(db, pendingId, startedAt, ct).ConfigureAwait(false))
                return false;
        }

        // The claiming context is already disposed here; execution loads the task again in its own
        // tracked context.
        await ExecuteClaimedTaskAsync(pendingId, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Called with a batch size that must be positive; each selected provider goes through
    /// StartSyncAsync, so one batch can also run several syncs one after another.
    /// </summary>
    public async Task EnqueueDueScheduledSyncsAsync(int batchSize, CancellationToken ct = default)
    {
        if (batchSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(batchSize));

        DateTime utcNow = DateTime.UtcNow;

        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Providers that have never been scheduled sort as DateTime.MinValue and come first. With
        // batchSize 2 and due providers at null, 09:00 and 10:00, the null one and the 09:00 one
        // are taken.
        List<Guid> providerIds = await db.RegistrarProviders
            .AsNoTracking()
            .Where(p => p.NextDomainsSyncAtUtc == null || p.NextDomainsSyncAtUtc <= utcNow)
            .OrderBy(p => p.NextDomainsSyncAtUtc ?? DateTime.MinValue)
            .Select(p => p.Id)
            .Take(batchSize)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (Guid providerId in providerIds)
        {
            // The broad catch below also catches cancellation coming out of StartSyncAsync, so
            // this check is what stops the loop before the next provider.
            ct.ThrowIfCancellationRequested();

            try
            {
                // A conflict is expected and ignored; InvalidOperationException covers a provider
                // deleted between the query above and this call.
                await StartSyncAsync(providerId, "system", "scheduled", correlationId: null, ct).ConfigureAwait(false);
            }
            catch (RegistrarProviderDomainsSyncConflictException)
            {
                // Expected when another sync is already queued or running for the provider.
            }
            catch (InvalidOperationException ex)
            {
                logger.LogDebug(ex, "Skipping scheduled registrar domains sync enqueue for provider {ProviderId}.", providerId);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Scheduled registrar domains sync enqueue failed for provider {ProviderId}.", providerId);
            }
        }
    }

    /// <summary>
    /// Uses one tracked context for both the task row and the provider row, so every status change
    /// below is written through the same context.
    /// </summary>
    private async Task ExecuteClaimedTaskAsync(Guid taskId, CancellationToken ct)
    {
        RegistrarProviderDomainsSyncTaskPayload? payload = null;
        Exception? failureException = null;

        await using (AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            AlreLioTaskEntity? task = await db.Tasks
                .FirstOrDefaultAsync(t => t.Id == taskId, ct)
                .ConfigureAwait(false);

            // A task that has disappeared since the claim is skipped without any change.
            if (task is null)
                return;

            try
            {
                payload = RegistrarProviderDomainsSyncTaskPayload.Deserialize(task.PayloadJson);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Registrar provider domains sync task {TaskId} has invalid payload.", taskId);
                failureException = ex;
            }

            // With an unreadable payload the provider id is unknown, so only the task is failed,
            // with a generic message, and no provider row is touched.
            if (failureException is not null)
            {
                await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
                return;
            }

            RegistrarProviderEntity? provider = await db.RegistrarProviders
                .FirstOrDefaultAsync(p => p.Id == payload!.ProviderId, ct)
                .ConfigureAwait(false);

            // A provider deleted after enqueueing fails the task, and there is no provider row to
            // update.
            if (provider is null)
            {
                await FailTaskAsync(db, task, "Registrar provider was not found.", ct).ConfigureAwait(false);
                return;
            }

            // The start time is the base for the next run, so the interval is measured from the
            // start: a start at 10:00 with 3600 seconds schedules 11:00 even if the run ends at
            // 10:05.
            DateTime startedAtUtc = DateTime.UtcNow;
            provider.DomainsSyncStatus = DNSProviderSyncStatus.Running;
            provider.DomainsSyncError = null;
            // Running is saved before the remote call so that the status shows the run while it
            // is in progress. Any earlier error is also cleared.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            try
            {
                string apiKey = await catalogue.GetDecryptedCredentialAsync(provider.Id, ct).ConfigureAwait(false);

                // A blank key is raised as InvalidOperationException so that the matching catch
                // below stores its message on both rows.
                if (string.IsNullOrWhiteSpace(apiKey))
                    throw new InvalidOperationException("Registrar provider has no stored API key.");

                OpenSrsCredentials credentials = new OpenSrsCredentials(
                    provider.ResellerUsername,
                    apiKey,
                    provider.EnvironmentKind,
                    provider.ServerAddress);

                IReadOnlyList<OpenSrsDomainListItem> domains = await openSrsClient.ListDomainsAsync(credentials, ct).ConfigureAwait(false);

                // Only the DNS names from the listing are passed on; the counts in the result are
                // used just for the log line below.
                RegistrarProviderDomainObservationResult result = await observationService.ApplyInventoryAsync(
                    provider.Id,
                    domains.Select(d => d.DNSName).ToList(),
                    ct).ConfigureAwait(false);

                provider.LastDomainsSyncAtUtc = startedAtUtc;
                provider.NextDomainsSyncAtUtc = startedAtUtc.AddSeconds(SyncIntervalSeconds);
                provider.DomainsSyncStatus = DNSProviderSyncStatus.Succeeded;
                provider.DomainsSyncError = null;
                await db.SaveChangesAsync(ct).ConfigureAwait(false);

                // The payload is serialized again and written back onto the task together with the
                // Completed status.
                await CompleteTaskAsync(db, task, payload!.ToJson(), ct).ConfigureAwait(false);

                logger.LogInformation(
                    "Registrar provider domains sync completed for provider {ProviderId}: created={Created}, linked={Linked}, relinked={Relinked}, skipped={Skipped}.",
                    provider.Id,
                    result.CreatedCount,
                    result.LinkedCount,
                    result.RelinkedCount,
                    result.SkippedCount);
            }
            catch (OpenSrsAuthException ex)
            {
                // Authentication, request and invalid-operation failures store the exception
                // message on the provider and pass it to FailTaskAsync, which sanitizes it before
                // storing it on the task.
                await MarkProviderSyncFailedAsync(db, provider, ex.Message, startedAtUtc, ct).ConfigureAwait(false);
                await FailTaskAsync(db, task, ex.Message, ct).ConfigureAwait(false);
            }
            catch (OpenSrsRequestException ex)
            {
                await MarkProviderSyncFailedAsync(db, provider, ex.Message, startedAtUtc, ct).ConfigureAwait(false);
                await FailTaskAsync(db, task, ex.Message, ct).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                await MarkProviderSyncFailedAsync(db, provider, ex.Message, startedAtUtc, ct).ConfigureAwait(false);
                await FailTaskAsync(db, task, ex.Message, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any other exception is logged in full, while both rows get the same generic
                // message instead of the exception text.
                logger.LogError(ex, "Registrar provider domains sync task {TaskId} failed for provider {ProviderId}.", taskId, payload!.ProviderId);
                await MarkProviderSyncFailedAsync(db, provider, "The registrar domain inventory sync could not be completed. Try again later.", startedAtUtc, ct).ConfigureAwait(false);
                await FailTaskAsync(db, task, "The registrar domain inventory sync could not be completed. Try again later.", ct).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Marks the provider Failed with the message and schedules a retry that is never later than
    /// one hour after the start time.
    /// </summary>
    private static async Task MarkProviderSyncFailedAsync(
        AlreLioDbContext db,
        RegistrarProviderEntity provider,
        string message,
        DateTime utcNow,
        CancellationToken ct)
    {
        provider.DomainsSyncStatus = DNSProviderSyncStatus.Failed;
        provider.DomainsSyncError = message;
        // The retry delay is the smaller of the interval and 3600 seconds: an interval of 7200
        // retries after 3600 seconds, and an interval of 600 retries after 600.
        provider.NextDomainsSyncAtUtc = utcNow.AddSeconds(Math.Min(SyncIntervalSeconds, 3600));
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The open-task check and the insert are separate steps that share the caller's context; the
    /// new task is Pending and saved immediately.
    /// </summary>
    private static async Task<Guid> EnqueueSyncAsync(
        AlreLioDbContext db,
        Guid providerId,
        string requestedBy,
        string trigger,
        string? correlationId,
        CancellationToken ct)
    {
        if (await HasOpenSyncTaskAsync(db, providerId, ct).ConfigureAwait(false))
        {
            throw new RegistrarProviderDomainsSyncConflictException(
                "A domain inventory sync is already queued or running for this registrar provider.");
        }

        DateTime now = DateTime.UtcNow;
        Guid taskId = Guid.NewGuid();

        // The payload records the provider id and the trigger; HasOpenSyncTaskAsync reads the
        // provider id from it to detect duplicates.
        RegistrarProviderDomainsSyncTaskPayload payload = new RegistrarProviderDomainsSyncTaskPayload
        {
            ProviderId = providerId,
            Trigger = trigger
        };

        // ExecuteAfterUtc is left unset, and the claim treats null as due, so the task can run
        // immediately; CreatedAt decides its place in the oldest-first order.
        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = taskId,
            TaskType = "registrar_provider.domains.sync",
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
    /// Matches open sync tasks by deserializing each payload and comparing its provider id with the
    /// given one.
    /// </summary>
    private static Task<bool> HasOpenSyncTaskAsync(AlreLioDbContext db, Guid providerId, CancellationToken ct)
    {
        return AlreLioOpenTaskLookup.HasOpenTaskAsync<RegistrarProviderDomainsSyncTaskPayload>(
            db,
            "registrar_provider.domains.sync",
            payload => payload.ProviderId == providerId,
            RegistrarProviderDomainsSyncTaskPayload.Deserialize,
            ct);
    }

    /// <summary>
    /// Resets StartedAt along with the status, so a later claim stamps a fresh start time.
    /// </summary>
    private async Task ReclaimStaleRunningTasksAsync(CancellationToken ct)
    {
        DateTime threshold = DateTime.UtcNow.Subtract(StaleRunningThreshold);

        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        List<AlreLioTaskEntity> staleTasks = await db.Tasks
            .Where(t => t.TaskType == "registrar_provider.domains.sync"
                && t.Status == AlreLioTaskStatus.Running
                && t.StartedAt != null
                && t.StartedAt < threshold)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Returns early when nothing is stale, so no save is issued.
        if (staleTasks.Count == 0)
            return;

        foreach (AlreLioTaskEntity task in staleTasks)
        {
            task.Status = AlreLioTaskStatus.Pending;
            task.StartedAt = null;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a single UPDATE in the database, bypassing change tracking. The row counts only if it
    /// is still Pending and due at startedAt, so a count of 1 means this caller made the change.
    /// </summary>
    private static async Task<bool> TryClaimPendingTaskAsync(
        AlreLioDbContext db,
        Guid taskId,
        DateTime startedAt,
        CancellationToken ct)
    {
        int claimed = await db.Tasks
            .Where(
                t => t.Id == taskId
                    && t.Status == AlreLioTaskStatus.Pending
                    && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt))
            .ExecuteUpdateAsync(
                s => s
                    .SetProperty(t => t.Status, AlreLioTaskStatus.Running)
                    .SetProperty(t => t.StartedAt, startedAt),
                ct)
            .ConfigureAwait(false);

        return claimed == 1;
    }

    /// <summary>
    /// Sets the Completed status, stamps CompletedAt and clears any earlier error message in a
    /// single save.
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
    /// Sets the Failed status and CompletedAt, and stores the message only after passing it through
    /// ManagementApiErrors.SanitizeTaskError.
    /// </summary>
    private static async Task FailTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string errorMessage,
        CancellationToken ct)
    {
        task.Status = AlreLioTaskStatus.Failed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = ManagementApiErrors.SanitizeTaskError(errorMessage);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Synchronous counterpart that hands the async method to SyncOverAsync.Run and returns its
    /// result.
    /// </summary>
    public bool TryExecuteNextPendingSyncTask(CancellationToken ct = default)
    {
        return SyncOverAsync.Run(() => TryExecuteNextPendingSyncTaskAsync(ct));
    }

    /// <summary>
    /// Synchronous counterpart of EnqueueDueScheduledSyncsAsync, run through SyncOverAsync.Run with
    /// the same batch size and token.
    /// </summary>
    public void EnqueueDueScheduledSyncs(int batchSize, CancellationToken ct = default)
    {
        SyncOverAsync.Run(() => EnqueueDueScheduledSyncsAsync(batchSize, ct));
    }
}
