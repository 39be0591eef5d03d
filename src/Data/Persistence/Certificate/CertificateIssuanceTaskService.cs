/*
 * Stores, claims and runs "certificate.issue" tasks in the tasks table, each tied to one
 * certificate request. Callers enqueue a Pending task into their own context and save it
 * themselves. A poller calls TryExecuteNextPendingAsync, which first returns stale Running tasks
 * to Pending, then picks the oldest due Pending task and claims it with a conditional update so a
 * single worker moves it to Running. It then runs issuance through a service resolved at that
 * moment. The task's final state is then copied from the request's status: Issued completes it,
 * Failed fails it, and Pending or Issuing requeues it with a delay.
 */
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class CertificateIssuanceTaskService : ICertificateIssuanceTaskService
{
    /// <summary>
    /// When a worker process dies mid-ACME, <c>alrelio_tasks</c> can stay Running forever.
    /// The issuance row may still be <c>Pending</c> so the API enqueue guard sees nothing to do.
    /// </summary>
    internal static readonly TimeSpan StaleRunningThreshold = TimeSpan.FromMinutes(15);

    readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    /// <summary>
    /// Used to resolve ICertificateIssuanceService each time a task runs, rather than taking it in
    /// the constructor.
    /// </summary>
    readonly IServiceProvider _serviceProvider;
    readonly ILogger<CertificateIssuanceTaskService> _logger;

    public CertificateIssuanceTaskService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IServiceProvider serviceProvider,
        ILogger<CertificateIssuanceTaskService> logger)
    {
        _dbFactory = dbFactory;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Nothing is saved here: the task row is only added to db, so the caller's SaveChanges writes
    /// it, along with the request's link if the request is tracked by that same context. Returns
    /// the new task id.
    /// </summary>
    public Guid EnqueuePendingTask(
        AlreLioDbContext db,
        CertificateRequestEntity request,
        string requestedBy,
        string? correlationId,
        CertificateIssueTaskTriggerKind trigger)
    {
        ArgumentNullException.ThrowIfNull(request);

        // An empty id would put a payload and a link in place that point at no request.
        if (request.Id == Guid.Empty)
            throw new ArgumentException("request.Id is required.", nameof(request));
        if (string.IsNullOrWhiteSpace(requestedBy))
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));

        var taskId = Guid.NewGuid();
        var createdAt = DateTime.UtcNow;

        var payload = new CertificateIssueTaskPayload
        {
            RequestId = request.Id,
            AgentId = request.IdAgent,
            PrimaryDNSName = request.PrimaryDNSName,
            Trigger = trigger
        };

        // The "certificate.issue" literal must match the filters used by every query in this
        // class, or the task is never found, claimed or reclaimed.
        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = taskId,
            TaskType = "certificate.issue",
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = requestedBy.Trim(),
            PayloadJson = payload.ToJson(),
            PreviousStateJson = null,
            CreatedAt = createdAt,
            CorrelationId = correlationId
        });

        // This link is the first thing HasOpenProcessingTaskAsync and
        // FindOpenIssueTaskForRequestAsync check, before they fall back to searching payload JSON.
        request.IdProcessingAlreLioTask = taskId;

        return taskId;
    }

    /// <summary>
    /// Returns false when no task is due or the claim was lost. Returns true after running one
    /// task, whatever its outcome.
    /// </summary>
    public async Task<bool> TryExecuteNextPendingAsync(CancellationToken ct = default)
    {
        // Reclaiming first means tasks abandoned by a dead worker can be picked up in this same
        // pass.
        await ReclaimStaleRunningTasksAsync(ct).ConfigureAwait(false);

        Guid pendingId;
        // This short-lived context only finds and claims the task; execution opens its own context
        // after this one is disposed.
        await using (var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            pendingId = await db.Tasks
                .AsNoTracking()
                .Where(t => t.TaskType == "certificate.issue"
                            && t.Status == AlreLioTaskStatus.Pending)
                .WhereDueForExecution(DateTime.UtcNow)
                .OrderBy(t => t.CreatedAt)
                .Select(t => t.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            // FirstOrDefaultAsync on a Guid projection yields Guid.Empty when no row matches.
            if (pendingId == Guid.Empty)
                return false;

            var startedAt = DateTime.UtcNow;
            // Another worker may claim the same row between the select and the update. The call
            // then returns false without trying the next task.
            if (!await TryClaimPendingTaskAsync(db, pendingId, startedAt, ct).ConfigureAwait(false))
                return false;
        }

        await ExecuteClaimedTaskAsync(pendingId, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Only acts on a request that exists and is still Pending. It does nothing for an empty id, a
    /// missing or non-Pending request, or a request that already has an open task. The request is
    /// loaded with tracking, so the save below writes both the new task and the request's link to
    /// it.
    /// </summary>
    public async Task EnsurePendingTaskForOrphanRequestAsync(Guid requestId, CancellationToken ct = default)
    {
        if (requestId == Guid.Empty)
            return;

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var request = await db.CertificateRequests.FirstOrDefaultAsync(
                          r => r.Id == requestId
                               && r.Status == CertificateRequestStatusKind.Pending,
                          ct)
            .ConfigureAwait(false);
        if (request is null)
            return;

        if (await HasOpenProcessingTaskAsync(db, request, ct).ConfigureAwait(false))
            return;

        EnqueuePendingTask(
            db,
            request,
            requestedBy: "system",
            correlationId: null,
            trigger: CertificateIssueTaskTriggerKind.Management);

        // A single save persists the new task and the updated link together.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the task with tracking so the later status change can be saved. If the row has
    /// vanished since the claim, it returns and leaves nothing to update. An unreadable payload or
    /// an exception from issuance marks the task Failed with a generic message and logs the
    /// details. Otherwise, the request's resulting status decides the outcome.
    /// </summary>
    async Task ExecuteClaimedTaskAsync(Guid taskId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        if (task is null)
            return;

        CertificateIssueTaskPayload payload;
        try
        {
            payload = CertificateIssueTaskPayload.Deserialize(task.PayloadJson);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Certificate issue task {TaskId} has invalid payload.", taskId);
            await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
            return;
        }

        try
        {
            // Resolved from the root provider on every execution.
            var issuanceService = _serviceProvider.GetRequiredService<ICertificateIssuanceService>();
            await issuanceService.ProcessPendingRequestAsync(payload.RequestId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Certificate issue task {TaskId} failed while processing request {RequestId}.",
                taskId,
                payload.RequestId);

            await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
            return;
        }

        // The request is read again here, so the outcome reflects whatever
        // ProcessPendingRequestAsync left in the database.
        await FinalizeTaskFromRequestAsync(db, task, payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The request is read without tracking, so only the task's changes are written by the helpers
    /// below.
    /// </summary>
    async Task FinalizeTaskFromRequestAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        CertificateIssueTaskPayload payload,
        CancellationToken ct)
    {
        var request = await db.CertificateRequests
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == payload.RequestId, ct)
            .ConfigureAwait(false);

        if (request is null)
        {
            await FailTaskAsync(db, task, "The issuance request was not found.", ct).ConfigureAwait(false);
            return;
        }

        switch (request.Status)
        {
            case CertificateRequestStatusKind.Issued:
                {
                    // Looks for a non-deleted certificate for this request. The query has no
                    // ordering, so if several exist, any one may come back. If none exists, the
                    // task still completes with a null CertificateId.
                    var certificateId = await db.Certificates
                        .AsNoTracking()
                        .Where(c => c.IdCertificateRequest == request.Id && c.DeletedAt == null)
                        .Select(c => (Guid?)c.Id)
                        .FirstOrDefaultAsync(ct)
                        .ConfigureAwait(false);

                    var resultPayload = new CertificateIssueTaskResultPayload
                    {
                        RequestId = request.Id,
                        CertificateId = certificateId,
                        PrimaryDNSName = request.PrimaryDNSName,
                        Status = "issued"
                    };

                    await CompleteTaskAsync(db, task, resultPayload.ToJson(), ct).ConfigureAwait(false);
                    break;
                }

            // A failed request marks the task Failed. The request's FailureReason is sanitized here
            // and then sanitized again inside FailTaskAsync.
            case CertificateRequestStatusKind.Failed:
                await FailTaskAsync(
                        db,
                        task,
                        ManagementApiErrors.SanitizeTaskError(request.FailureReason),
                        ct)
                    .ConfigureAwait(false);
                break;

            // These request states are not final, so the task goes back to Pending and a later run
            // can observe progress. It gets an ExecuteAfterUtc delay, so it is not due again until
            // that delay has passed.
            case CertificateRequestStatusKind.Pending:
            case CertificateRequestStatusKind.Issuing:
                // Retryable/idempotent path: if request is still pending for installer,
                // requeue so a later task execution can pick up completions and advance to Issued.
                await RequeueTaskAsync(db, task, ct).ConfigureAwait(false);
                break;

            // Any other request status is treated as a terminal failure of the task.
            default:
                await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
                break;
        }
    }

    /// <summary>
    /// Settles the open task for a request outside the polling loop, using the same rules as after
    /// execution. It does nothing for an empty id, a missing request or a request with no Pending
    /// or Running task.
    /// </summary>
    public async Task FinalizeIssueTaskForRequestAsync(Guid requestId, CancellationToken ct = default)
    {
        if (requestId == Guid.Empty)
            return;

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var request = await db.CertificateRequests
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == requestId, ct)
            .ConfigureAwait(false);
        if (request is null)
            return;

        var task = await FindOpenIssueTaskForRequestAsync(db, request, ct).ConfigureAwait(false);
        if (task is null)
            return;

        CertificateIssueTaskPayload payload;
        try
        {
            payload = CertificateIssueTaskPayload.Deserialize(task.PayloadJson);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Certificate issue task {TaskId} has invalid payload during finalize.", task.Id);
            await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
            return;
        }

        // The fallback lookup matches on a substring of the payload JSON, so the deserialized
        // RequestId is compared exactly. On a mismatch, the task is left untouched.
        if (payload.RequestId != requestId)
            return;

        await FinalizeTaskFromRequestAsync(db, task, payload, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers the task linked from the request, if it is still Pending or Running. Otherwise it
    /// returns the newest open issue task whose payload JSON contains the request id in "D" format
    /// (lowercase, hyphenated, 36 characters). The result is tracked, so callers can change and
    /// save it.
    /// </summary>
    static async Task<AlreLioTaskEntity?> FindOpenIssueTaskForRequestAsync(
        AlreLioDbContext db,
        CertificateRequestEntity request,
        CancellationToken ct)
    {
        if (request.IdProcessingAlreLioTask is { } linkedId)
        {
            var linked = await db.Tasks.FirstOrDefaultAsync(
                              t => t.Id == linkedId
                                   && t.TaskType == "certificate.issue"
                                   && (t.Status == AlreLioTaskStatus.Pending
                                       || t.Status == AlreLioTaskStatus.Running),
                              ct)
                .ConfigureAwait(false);
            if (linked is not null)
                return linked;
        }

        var requestIdLiteral = request.Id.ToString("D");
        return await db.Tasks
            .Where(t => t.TaskType == "certificate.issue"
                        && (t.Status == AlreLioTaskStatus.Pending
                            || t.Status == AlreLioTaskStatus.Running)
                        && t.PayloadJson.Contains(requestIdLiteral))
            .OrderByDescending(t => t.CreatedAt)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true at once if the linked task is Pending or Running. A linked task that is
    /// missing, Completed or Failed falls through to the payload-based lookup.
    /// </summary>
    static async Task<bool> HasOpenProcessingTaskAsync(
        AlreLioDbContext db,
        CertificateRequestEntity request,
        CancellationToken ct)
    {
        if (request.IdProcessingAlreLioTask.HasValue)
        {
            var linkedStatus = await db.Tasks
                .AsNoTracking()
                .Where(t => t.Id == request.IdProcessingAlreLioTask.Value)
                .Select(t => (AlreLioTaskStatus?)t.Status)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);

            if (linkedStatus is AlreLioTaskStatus.Pending or AlreLioTaskStatus.Running)
                return true;
        }

        return await AlreLioOpenTaskLookup.HasOpenTaskByPayloadJsonAsync(
                db,
                "certificate.issue",
                json => AlreLioOpenTaskLookup.PayloadJsonContainsGuid(json, request.Id),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Resets Running issue tasks whose StartedAt is older than StaleRunningThreshold. For example,
    /// with the 15-minute threshold, a task started 16 minutes ago returns to Pending, while one
    /// started 14 minutes ago is left alone.
    /// </summary>
    async Task ReclaimStaleRunningTasksAsync(CancellationToken ct)
    {
        var staleBefore = DateTime.UtcNow.Subtract(StaleRunningThreshold);

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var staleQuery = db.Tasks.Where(
            t => t.TaskType == "certificate.issue"
                 && t.Status == AlreLioTaskStatus.Running
                 && t.StartedAt != null
                 && t.StartedAt < staleBefore);

        int reclaimed;
        try
        {
            // A single set-based UPDATE, with no entities loaded; reclaimed is the count of rows
            // changed.
            reclaimed = await staleQuery
                .ExecuteUpdateAsync(
                    s => s.SetProperty(t => t.Status, AlreLioTaskStatus.Pending)
                        .SetProperty(t => t.StartedAt, (DateTime?)null),
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            // Providers without ExecuteUpdate get the same result by loading the stale rows and
            // saving them through change tracking.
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
                "Reclaimed {Count} stale running certificate.issue task(s) back to pending.",
                reclaimed);
        }
    }

    /// <summary>
    /// Puts the task back to Pending and clears StartedAt. ExecuteAfterUtc is set to now plus
    /// StaleRunningThreshold, so the claim's due check skips the task for 15 minutes.
    /// </summary>
    static async Task RequeueTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        CancellationToken ct)
    {
        task.Status = AlreLioTaskStatus.Pending;
        task.StartedAt = null;
        task.ExecuteAfterUtc = DateTime.UtcNow.Add(StaleRunningThreshold);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the task's input payload with the result payload, so the original
    /// CertificateIssueTaskPayload is no longer stored on a completed task.
    /// </summary>
    static async Task CompleteTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string payloadJson,
        CancellationToken ct)
    {
        var completedAt = DateTime.UtcNow;
        task.Status = AlreLioTaskStatus.Completed;
        task.PayloadJson = payloadJson;
        task.CompletedAt = completedAt;
        task.ErrorMessage = null;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every failure message passes through SanitizeTaskError here, so callers may pass raw text.
    /// Failed is final within this class: reclaiming only touches Running tasks, and claiming only
    /// touches Pending ones.
    /// </summary>
    static async Task FailTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string errorMessage,
        CancellationToken ct)
    {
        var completedAt = DateTime.UtcNow;
        task.Status = AlreLioTaskStatus.Failed;
        task.CompletedAt = completedAt;
        task.ErrorMessage = ManagementApiErrors.SanitizeTaskError(errorMessage);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <returns><c>false</c> when another process already moved the task out of Pending.</returns>
    static async Task<bool> TryClaimPendingTaskAsync(
        AlreLioDbContext db,
        Guid pendingId,
        DateTime startedAt,
        CancellationToken ct)
    {
        try
        {
            var rows = await db.Tasks
                .Where(t => t.Id == pendingId
                            && t.Status == AlreLioTaskStatus.Pending
                            && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt))
                .ExecuteUpdateAsync(
                    s => s.SetProperty(t => t.Status, AlreLioTaskStatus.Running)
                        .SetProperty(t => t.StartedAt, startedAt)
                        .SetProperty(t => t.ErrorMessage, (string?)null),
                    ct)
                .ConfigureAwait(false);

            return rows > 0;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            // Non-relational test providers do not support ExecuteUpdate; fall back to tracked update.
            var taskRow = await db.Tasks.FirstOrDefaultAsync(
                              t => t.Id == pendingId
                                   && t.Status == AlreLioTaskStatus.Pending
                                   && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt),
                              ct)
                .ConfigureAwait(false);
            if (taskRow is null)
                return false;

            taskRow.Status = AlreLioTaskStatus.Running;
            taskRow.StartedAt = startedAt;
            taskRow.ErrorMessage = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return true;
        }
    }

    /// <summary>
    /// Blocking counterpart that runs TryExecuteNextPendingAsync through SyncOverAsync and returns
    /// its result.
    /// </summary>
    public bool TryExecuteNextPending(CancellationToken ct = default) =>
        SyncOverAsync.Run(() => TryExecuteNextPendingAsync(ct));
}
