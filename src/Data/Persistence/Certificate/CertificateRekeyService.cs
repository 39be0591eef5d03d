/*
 * Runs certificate re-key and renewal succession as tasks stored in the database. A start call
 * checks the certificate, authorization and policy. It may submit a server-side replacement
 * issuance, then marks the predecessor Re-key pending and queues an issue task. When a replacement
 * is issued, the completion handler links predecessor and successor. For a re-key it also
 * schedules revocation after a grace period and queues a revoke task; a renewal only records the
 * link. A worker method reclaims stale running tasks, prefers a due revoke task over the oldest
 * due issue task, claims it with a conditional update and runs it, and each step opens its own
 * context from the factory.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Serves both as the entry point for starting re-keys and renewals and as an issuance completion
/// handler, so issued replacements can reach OnCertificateIssuedAsync. It keeps no state between
/// calls; all progress lives in certificate and task rows.
/// </summary>
public sealed class CertificateRekeyService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    ICertificateIssuanceService issuance,
    CertificateCaStateOrchestrator caOrchestrator,
    IPolicyEvaluator policyEvaluator,
    IAlreLioConfigurationService configuration,
    ILogger<CertificateRekeyService> logger) : ICertificateRekeyService, ICertificateIssuanceCompletionHandler
{
    /// <summary>
    /// Operator-facing message stored on a task when running it throws unexpectedly; the exception
    /// itself goes only to the warning log.
    /// </summary>
    private const string RekeyTaskUnexpectedFailure =
        "The re-key background task could not be completed. Try again or contact support.";

    /// <summary>
    /// Returns the predecessor id, the issue task id and the storage value of Re-key pending. After
    /// the argument checks, every rejection is a CertificateRekeyConflictException, so callers can
    /// tell conflicts from bad input. The only issuance submission error translated into a conflict
    /// is InvalidOperationException; anything else propagates.
    /// </summary>
    public async Task<StartCertificateRekeyResult> StartRekeyAsync(
        Guid certificateId,
        string? revocationReason,
        string requestedBy,
        string? correlationId,
        CancellationToken ct = default)
    {
        if (certificateId == Guid.Empty)
        {
            throw new ArgumentException("certificateId is required.", nameof(certificateId));
        }

        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        }

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Soft-deleted certificates count as not found, and the request navigation is loaded with
        // the certificate.
        var predecessor = await db.Certificates
            .Include(c => c.CertificateRequest)
            .FirstOrDefaultAsync(c => c.Id == certificateId && c.DeletedAt == null, ct)
            .ConfigureAwait(false) ?? throw new CertificateRekeyConflictException("Certificate was not found.");

        // OperationFailed with a linked successor can only come from the revoke step running out
        // of retries; without a successor it comes from a failed or denied replacement request.
        // Only the second case is reset to Active and re-checked as a fresh start.
        if (predecessor.OperationalStatusKind == CertificateOperationalStatusKind.OperationFailed)
        {
            if (predecessor.IdSuccessorCertificate is not null)
            {
                throw new CertificateRekeyConflictException(
                    "Re-key failed while revoking the predecessor certificate. Resolve revocation at the CA before starting a new re-key.");
            }

            // The reset happens in memory only; if a later check throws, the context is disposed
            // without saving and the certificate stays OperationFailed.
            ResetFailedRekeyState(predecessor);
        }
        else if (predecessor.OperationalStatusKind != CertificateOperationalStatusKind.Active)
        {
            // Any other non-Active status, such as Re-key pending or pending revocation, means an
            // operation is already underway for this certificate.
            throw new CertificateRekeyConflictException(
                "A re-key or renewal is already in progress for this certificate. Refresh the list to see its operational status.");
        }

        if (predecessor.OperationalStatusKind.IsRevokedOrPendingRevocation())
        {
            throw new CertificateRekeyConflictException("Certificate is already revoked.");
        }

        // Blocks a second re-key while another live certificate for the same agent and primary DNS
        // name is still Re-key pending. This is a read-time check; two concurrent starts can both
        // pass it, which is why the save further down also handles the unique-index violation.
        var dnsConflict = await db.Certificates.AsNoTracking()
            .AnyAsync(c =>
                c.Id != certificateId &&
                c.IdAgent == predecessor.IdAgent &&
                c.PrimaryDNSName == predecessor.PrimaryDNSName &&
                c.DeletedAt == null &&
                c.OperationalStatusKind == CertificateOperationalStatusKind.ReKeyPending, ct)
            .ConfigureAwait(false);
        if (dnsConflict)
        {
            throw new CertificateRekeyConflictException(
                "A re-key is already in progress for this DNS name. Open the certificate with status Re-key pending.");
        }

        var tenant = configuration.LoadConfiguration();
        // The subject is rebuilt from the current tenant configuration and the primary DNS name,
        // so configuration changes since the original issuance apply to the replacement.
        var subject = CertificateSubjectRequestBuilder.FromPrimaryDNSName(tenant, predecessor.PrimaryDNSName);
        // An authorization denial takes precedence over policy. A missing or disallowed policy
        // decision is also treated as a denial. Reprovisioning after catalogue removal is
        // explicitly disabled for re-key.
        var (policyDecision, authzDenial) = await CertificateIssueAuthorizationEvaluator.EvaluateIssueAsync(
            predecessor.IdAgent,
            tenant,
            dbFactory,
            policyEvaluator,
            subject,
            allowAgentReprovisionAfterCatalogueRemoval: false,
            ct).ConfigureAwait(false);
        if (authzDenial is not null)
        {
            throw new CertificateRekeyConflictException(authzDenial.OperatorFailureReason);
        }

        if (policyDecision is null || !policyDecision.Allowed)
        {
            throw new CertificateRekeyConflictException("Issuance is denied by policy.");
        }

        var utcNow = DateTime.UtcNow;
        // A blank or whitespace reason defaults to key_compromise; any other value is trimmed, so
        // "  superseded " is stored as "superseded". The revoke task later passes this value to
        // the CA.
        var reason = string.IsNullOrWhiteSpace(revocationReason)
            ? "key_compromise"
            : revocationReason.Trim();

        // Stays null for client-supplied keys because the server cannot generate the new key. The
        // agent must issue the replacement itself, and the issue task later finds it by agent, DNS
        // name and creation time.
        Guid? replacementRequestId = null;
        if (predecessor.KeySource != CertificateKeySourceKind.ClientSupplied)
        {
            try
            {
                // Requests a server-generated key with the predecessor's key algorithm. The
                // catalogue algorithm falls back to Unspecified when the tenant has no effective
                // TLS entry for the DNS name. Submission happens before the predecessor is
                // changed, so a rejected submission leaves the stored certificate untouched.
                replacementRequestId = await issuance.SubmitIssueRequestAsync(
                    predecessor.IdAgent,
                    subject,
                    csrPem: null,
                    generateKeyOnServer: true,
                    keyAlgorithm: predecessor.KeyAlgorithm,
                    policyDecision,
                    csrSubjectOverrides: null,
                    requestedBy,
                    correlationId,
                    trigger: CertificateIssueTaskTriggerKind.Rekey,
                    managedCertificateId: predecessor.IdManagedCertificate,
                    catalogueKeyAlgorithm: tenant.FindEffectiveTlsCertificate(predecessor.PrimaryDNSName)?.KeyAlgorithm ?? CertificateKeyAlgorithmKind.Unspecified,
                    ct: ct).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                logger.LogWarning(
                    ex,
                    "Replacement issuance request failed during re-key for certificate {CertificateId}.",
                    certificateId);
                throw new CertificateRekeyConflictException(
                    "Replacement certificate issuance could not be started. Check policy and CA configuration, then try again.");
            }
        }

        // Moves the predecessor into Re-key pending and clears retry and schedule fields left by
        // any earlier attempt; nothing is written until a save.
        predecessor.OperationalStatusKind = CertificateOperationalStatusKind.ReKeyPending;
        predecessor.IdPendingReplacementRequest = replacementRequestId;
        predecessor.PendingRevocationReason = reason;
        predecessor.RekeyStartedAtUtc = utcNow;
        predecessor.RekeyErrorMessage = null;
        predecessor.RekeyRevokeAttemptCount = 0;
        predecessor.RekeyNextRevokeAttemptAtUtc = null;
        predecessor.ScheduledRevokeAtUtc = null;

        // CreatePendingTaskAsync saves the context when it adds a new row, and that save also
        // writes the predecessor changes above. If an open issue task for this certificate already
        // exists, its id is reused, nothing is saved there, and the save below writes the changes
        // instead.
        var taskId = await CreatePendingTaskAsync(
            db,
            "certificate.rekey.issue",
            predecessor.Id,
            requestedBy,
            correlationId,
            ct).ConfigureAwait(false);

        try
        {
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (DbUpdateException ex) when (IsActiveRekeyIssuanceUniqueViolation(ex))
        {
            throw new CertificateRekeyConflictException(
                "A re-key replacement is already being issued for this DNS name. Open the certificate with status Re-key pending.");
        }
        try
        {
            // Runs one worker pass at once, which may pick this task or another due one. Failures
            // are only logged because the re-key is already recorded and a later pass can carry it
            // on.
            await TryExecuteNextPendingRekeyTaskAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Re-key worker follow-up after start re-key failed for certificate {CertificateId}.", certificateId);
        }

        if (replacementRequestId is null)
        {
            logger.LogInformation(
                "Re-key started for certificate {CertificateId}; awaiting agent replacement issuance (rekeyRequired).",
                certificateId);
        }

        // The status is reported as the constant Re-key pending value rather than read back from
        // the entity.
        return new StartCertificateRekeyResult(
            predecessor.Id,
            taskId,
            CertificateOperationalStatusKindExtensions.ToStorageValue(CertificateOperationalStatusKind.ReKeyPending));
    }

    /// <summary>
    /// Starts a server-side renewal that leaves the predecessor Active. It submits a replacement
    /// issuance and records only the pending request id, with no task row and no revocation. When
    /// that request is issued, OnCertificateIssuedAsync finds the predecessor by the id and records
    /// a Renew link. Errors here are InvalidOperationException, and the second result value is the
    /// request id, not a task id.
    /// </summary>
    public async Task<StartCertificateRekeyResult> StartRenewSuccessionAsync(
        Guid certificateId,
        string requestedBy,
        string? correlationId,
        CancellationToken ct = default)
    {
        if (certificateId == Guid.Empty)
        {
            throw new ArgumentException("certificateId is required.", nameof(certificateId));
        }

        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        }

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var predecessor = await db.Certificates
            .FirstOrDefaultAsync(c => c.Id == certificateId && c.DeletedAt == null, ct)
            .ConfigureAwait(false);
        if (predecessor is null)
        {
            throw new InvalidOperationException("Certificate was not found.");
        }

        if (predecessor.OperationalStatusKind != CertificateOperationalStatusKind.Active)
        {
            throw new InvalidOperationException("A re-key or renewal is already in progress for this certificate.");
        }

        // An Active certificate can still carry a pending replacement request from an earlier
        // renewal, so a second one is refused.
        if (predecessor.IdPendingReplacementRequest is not null)
        {
            throw new InvalidOperationException("A replacement issuance is already in progress for this certificate.");
        }

        // Client-supplied key sources are rejected here because the server would have to generate
        // the replacement key.
        if (!CertificatePrivateKeyRetention.AllowsServerSideRenewal(predecessor.KeySource))
        {
            throw new InvalidOperationException(
                "Server-side renewal is not available for client-supplied certificates.");
        }

        var tenant = configuration.LoadConfiguration();
        var subject = CertificateSubjectRequestBuilder.FromPrimaryDNSName(tenant, predecessor.PrimaryDNSName);
        // Only the policy evaluator is consulted, not the combined authorization check used by
        // re-key. A denial without a reason gets a generic message.
        var policyDecision = await policyEvaluator.EvaluateAsync(
            predecessor.IdAgent,
            CertificatePolicyActionKind.Issue,
            subject,
            ct).ConfigureAwait(false);
        if (!policyDecision.Allowed)
        {
            throw new InvalidOperationException(policyDecision.DenyReason ?? "Renewal is denied by policy.");
        }

        // If submission throws, the exception propagates and the predecessor row is left
        // unchanged, because nothing has been saved yet.
        var replacementRequestId = await issuance.SubmitIssueRequestAsync(
            predecessor.IdAgent,
            subject,
            csrPem: null,
            generateKeyOnServer: true,
            keyAlgorithm: predecessor.KeyAlgorithm,
            policyDecision,
            csrSubjectOverrides: null,
            requestedBy,
            correlationId,
            trigger: CertificateIssueTaskTriggerKind.Rekey,
            managedCertificateId: predecessor.IdManagedCertificate,
            catalogueKeyAlgorithm: tenant.FindEffectiveTlsCertificate(predecessor.PrimaryDNSName)?.KeyAlgorithm ?? CertificateKeyAlgorithmKind.Unspecified,
            ct: ct).ConfigureAwait(false);

        predecessor.IdPendingReplacementRequest = replacementRequestId;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        return new StartCertificateRekeyResult(
            predecessor.Id,
            replacementRequestId,
            CertificateOperationalStatusKindExtensions.ToStorageValue(CertificateOperationalStatusKind.Active));
    }

    /// <summary>
    /// Links a newly issued certificate to the predecessor waiting for it. Empty ids, a missing
    /// successor or no matching predecessor all return quietly, so the call is harmless for
    /// issuances unrelated to re-key or renewal.
    /// </summary>
    public async Task OnCertificateIssuedAsync(
        Guid certificateId,
        Guid requestId,
        CancellationToken ct = default)
    {
        if (certificateId == Guid.Empty || requestId == Guid.Empty)
        {
            return;
        }

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var successor = await db.Certificates
            .FirstOrDefaultAsync(c => c.Id == certificateId && c.DeletedAt == null, ct)
            .ConfigureAwait(false);
        if (successor is null)
        {
            return;
        }

        // The pending request id is tried first. Otherwise it falls back to a Re-key pending
        // certificate with the same agent and DNS name, which covers agent-issued replacements
        // that have no server request.
        var predecessor = await db.Certificates
            .FirstOrDefaultAsync(c => c.IdPendingReplacementRequest == requestId && c.DeletedAt == null, ct)
            .ConfigureAwait(false);
        predecessor ??= await FindPendingRekeyPredecessorForSuccessorAsync(db, successor, ct).ConfigureAwait(false);
        if (predecessor is null)
        {
            return;
        }

        // The link is recorded in both directions and the pending request is cleared. Later
        // issue-task runs then see IdSuccessorCertificate and complete instead of waiting.
        predecessor.IdSuccessorCertificate = successor.Id;
        successor.IdPredecessorCertificate = predecessor.Id;
        predecessor.IdPendingReplacementRequest = null;

        if (predecessor.OperationalStatusKind == CertificateOperationalStatusKind.ReKeyPending)
        {
            predecessor.SuccessorKind = CertificateSuccessorKind.Rekey;
            successor.SuccessorKind = null;
            // Revocation is deferred. The revoke candidate selector skips the task until
            // ScheduledRevokeAtUtc passes, and the revoke step checks the same time again.
            predecessor.ScheduledRevokeAtUtc = DateTime.UtcNow.Add(CertificateRekeyConstants.RekeyRevokeGracePeriod);
            predecessor.OperationalStatusKind = CertificateOperationalStatusKind.PendingRevocation;
            predecessor.RekeyErrorMessage = null;
            // Closes any open issue task for this predecessor, including one currently Running.
            // These changes are only tracked here and are written by the save inside
            // CreatePendingTaskAsync or by the save below.
            await CompleteOpenTaskAsync(
                db,
                "certificate.rekey.issue",
                predecessor.Id,
                ct).ConfigureAwait(false);
            // Queues the revoke task as the system user; if a revoke task for this certificate is
            // already open, it is reused rather than duplicated.
            await CreatePendingTaskAsync(
                db,
                "certificate.rekey.revoke",
                predecessor.Id,
                requestedBy: "system",
                correlationId: null,
                ct).ConfigureAwait(false);
        }
        else
        {
            // Any other status, such as Active after StartRenewSuccessionAsync, records a Renew
            // link and leaves the predecessor in service with nothing scheduled for revocation.
            predecessor.SuccessorKind = CertificateSuccessorKind.Renew;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        try
        {
            // Best-effort follow-up pass so a newly queued revoke task or another due task can
            // progress; failures are only logged because the link is already saved.
            await TryExecuteNextPendingRekeyTaskAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Re-key worker follow-up after certificate issued failed.");
        }
    }

    /// <summary>
    /// Synchronous entry point for callers that cannot await; it delegates to the async worker
    /// pass.
    /// </summary>
    public bool TryExecuteNextPendingRekeyTask(CancellationToken ct = default) =>
        SyncOverAsync.Run(() => TryExecuteNextPendingRekeyTaskAsync(ct));

    /// <summary>
    /// Runs at most one re-key task per call. It returns false when nothing is due or another
    /// worker claimed the chosen task first. Otherwise it returns whether the task left Pending, so
    /// a requeued task reports false and a caller looping until false stops instead of spinning on
    /// it.
    /// </summary>
    public async Task<bool> TryExecuteNextPendingRekeyTaskAsync(CancellationToken ct = default)
    {
        await ReclaimStaleRunningRekeyTasksAsync(ct).ConfigureAwait(false);
        Guid pendingId;
        string taskType;
        // Selection and claim use a short-lived context that is disposed before execution; each
        // execution step opens its own.
        await using (var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            var pending = await SelectNextPendingRekeyTaskAsync(db, ct).ConfigureAwait(false);
            if (pending is null)
            {
                return false;
            }

            (pendingId, taskType) = pending.Value;
            var startedAt = DateTime.UtcNow;
            // Between selection and claim another worker may take the task, in which case the
            // conditional claim affects no row and this pass ends.
            if (!await TryClaimPendingTaskAsync(db, pendingId, startedAt, ct).ConfigureAwait(false))
            {
                return false;
            }
        }

        try
        {
            if (taskType == "certificate.rekey.issue")
            {
                await ExecuteIssueTaskAsync(pendingId, ct).ConfigureAwait(false);
            }
            else
            {
                await ExecuteRevokeTaskAsync(pendingId, ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including an invalid payload, marks the task Failed in a fresh
            // context, because the executing context has already been disposed.
            logger.LogWarning(ex, "Re-key task {TaskId} ({TaskType}) failed.", pendingId, taskType);
            await MarkTaskFailedAsync(pendingId, ct).ConfigureAwait(false);
        }

        await using var workerDb = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Status is read in a new context so it reflects whatever the execution step saved,
        // whether Completed, Failed or back to Pending.
        var status = await workerDb.Tasks
            .AsNoTracking()
            .Where(t => t.Id == pendingId)
            .Select(t => t.Status)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        return status != AlreLioTaskStatus.Pending;
    }

    /// <summary>
    /// Due revoke tasks always win over issue tasks; among issue tasks the oldest due one by
    /// CreatedAt is chosen.
    /// </summary>
    private async Task<(Guid, string)?> SelectNextPendingRekeyTaskAsync(
        AlreLioDbContext db,
        CancellationToken ct)
    {
        var utcNow = DateTime.UtcNow;
        var dueRevoke = await TrySelectDueRevokeTaskAsync(db, utcNow, ct).ConfigureAwait(false);
        if (dueRevoke is not null)
        {
            return dueRevoke;
        }

        var pendingTasks = db.Tasks
            .AsNoTracking()
            .Where(t => t.TaskType == "certificate.rekey.issue"
                        && t.Status == AlreLioTaskStatus.Pending);
        var next = await AlreLioTaskExecutionScheduling.WhereDueForExecution(pendingTasks, utcNow)
            .OrderBy(t => t.CreatedAt)
            .Select(t => new { t.Id, t.TaskType })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        if (next is null)
        {
            return null;
        }

        return (next.Id, next.TaskType);
    }

    /// <summary>
    /// Returns the first candidate that can run now or must be cleaned up. Candidates still inside
    /// their grace period or retry backoff are skipped, so they do not block later ones in the
    /// batch.
    /// </summary>
    private async Task<(Guid, string)?> TrySelectDueRevokeTaskAsync(
        AlreLioDbContext db,
        DateTime utcNow,
        CancellationToken ct)
    {
        var pendingRevokes = db.Tasks
            .AsNoTracking()
            .Where(t => t.TaskType == "certificate.rekey.revoke" && t.Status == AlreLioTaskStatus.Pending);
        // At most 32 candidates are checked per pass, in CreatedAt order.
        var candidates = await AlreLioTaskExecutionScheduling.WhereDueForExecution(pendingRevokes, utcNow)
            .OrderBy(t => t.CreatedAt)
            .Take(32)
            .Select(t => new { t.Id, t.PayloadJson })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var candidate in candidates)
        {
            RekeyTaskPayload payload;
            try
            {
                payload = DeserializePayload(candidate.PayloadJson);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Skipping re-key revoke task {TaskId} with invalid payload.", candidate.Id);
                // An unreadable payload is returned at once: execution throws on it and the worker
                // marks the task Failed, which removes it from future batches.
                return (candidate.Id, "certificate.rekey.revoke");
            }

            var certificate = await db.Certificates
                .AsNoTracking()
                .Where(c => c.Id == payload.CertificateId && c.DeletedAt == null)
                .Select(c => new { c.OperationalStatusKind, c.ScheduledRevokeAtUtc, c.RekeyNextRevokeAttemptAtUtc })
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);
            if (certificate is null
                || certificate.OperationalStatusKind != CertificateOperationalStatusKind.PendingRevocation)
            {
                // A certificate that is gone or no longer pending revocation is also returned, so
                // execution can complete the task instead of leaving it pending forever.
                return (candidate.Id, "certificate.rekey.revoke");
            }

            // For example, with ScheduledRevokeAtUtc at 11:00 and the current time 10:30, this
            // candidate is skipped and checked again on a later pass.
            if (certificate.ScheduledRevokeAtUtc is { } scheduledRevokeAt && scheduledRevokeAt > utcNow)
            {
                continue;
            }

            // RekeyNextRevokeAttemptAtUtc is set by the retry path after a failed CA revocation,
            // so this is the backoff gate.
            if (certificate.RekeyNextRevokeAttemptAtUtc is { } nextAttemptAt && nextAttemptAt > utcNow)
            {
                continue;
            }

            return (candidate.Id, "certificate.rekey.revoke");
        }

        return null;
    }

    /// <summary>
    /// Chooses the next step for an issue task from the predecessor's current state, in priority
    /// order. An already linked or pending-revocation predecessor completes the task, and
    /// OperationFailed fails it. Next it tries to advance a server request or find an agent-issued
    /// replacement, and it requeues while the certificate is still Re-key pending. Any other state,
    /// such as Active after a reset or Revoked, completes the task.
    /// </summary>
    private async Task ExecuteIssueTaskAsync(Guid taskId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        if (task is null)
        {
            return;
        }

        // An invalid payload throws here, and the worker's catch marks the task Failed.
        var payload = DeserializePayload(task.PayloadJson);
        var predecessor = await db.Certificates.FirstOrDefaultAsync(
                c => c.Id == payload.CertificateId && c.DeletedAt == null,
                ct)
            .ConfigureAwait(false);
        if (predecessor is null)
        {
            // Completes the task but stores the message in PayloadJson, replacing the certificate
            // id payload.
            await CompleteTaskAsync(db, task, "Certificate was not found.", ct).ConfigureAwait(false);
            return;
        }

        if (predecessor.OperationalStatusKind == CertificateOperationalStatusKind.PendingRevocation
            || predecessor.IdSuccessorCertificate is not null)
        {
            await CompleteTaskAsync(db, task, JsonSerializer.Serialize(payload), ct).ConfigureAwait(false);
            return;
        }

        if (predecessor.OperationalStatusKind == CertificateOperationalStatusKind.OperationFailed)
        {
            // The certificate's own error message is copied to the task, with a generic text if
            // none was recorded.
            await FailTaskAsync(
                db,
                task,
                predecessor.RekeyErrorMessage ?? "Re-key failed.",
                ct).ConfigureAwait(false);
            return;
        }

        // The two branches are exclusive. A server-key re-key is tracked by request id, while a
        // client-supplied re-key has no request and is matched by agent, DNS name and time.
        if (predecessor.IdPendingReplacementRequest is not null)
        {
            if (await TryAdvanceServerReplacementIssuanceAsync(db, task, predecessor, payload, ct).ConfigureAwait(false))
            {
                return;
            }
        }
        else if (predecessor.OperationalStatusKind == CertificateOperationalStatusKind.ReKeyPending
            && predecessor.KeySource == CertificateKeySourceKind.ClientSupplied
            && await TryLinkClientSuppliedReplacementAsync(db, task, predecessor, payload, ct).ConfigureAwait(false))
        {
            return;
        }

        // Reached when neither helper finished the task. The wait reason only feeds the debug log;
        // every case requeues the same way.
        if (predecessor.OperationalStatusKind == CertificateOperationalStatusKind.ReKeyPending)
        {
            string waitReason;
            if (predecessor.IdPendingReplacementRequest is { } requestId)
            {
                var request = await db.CertificateRequests.AsNoTracking()
                    .FirstOrDefaultAsync(r => r.Id == requestId, ct)
                    .ConfigureAwait(false);
                waitReason = request is null
                    ? "replacement issuance request is missing"
                    : $"replacement request status is {CertificateRequestStatusFormatting.ToJsonStatus(request.Status)}";
            }
            else if (predecessor.KeySource == CertificateKeySourceKind.ClientSupplied)
            {
                waitReason = "waiting for the agent to issue the replacement certificate (rekeyRequired)";
            }
            else
            {
                waitReason = "replacement certificate is not ready yet";
            }

            logger.LogDebug(
                "Re-key issue task {TaskId} re-queued for certificate {CertificateId}: {WaitReason}.",
                taskId,
                predecessor.Id,
                waitReason);
            await RequeueTaskAsync(db, task, ct).ConfigureAwait(false);
            return;
        }

        await CompleteTaskAsync(db, task, JsonSerializer.Serialize(payload), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true when it has settled the task for this run, by failing, completing or requeuing
    /// it. It returns false when the caller should fall through, for example when the request row
    /// is missing or is Issued but its certificate row does not exist yet. In that case the caller
    /// requeues with the request status as the wait reason.
    /// </summary>
    private async Task<bool> TryAdvanceServerReplacementIssuanceAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        CertificateEntity predecessor,
        RekeyTaskPayload payload,
        CancellationToken ct)
    {
        var request = await db.CertificateRequests.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == predecessor.IdPendingReplacementRequest!.Value, ct)
            .ConfigureAwait(false);
        if (request is null)
        {
            return false;
        }

        if (request.Status == CertificateRequestStatusKind.Failed)
        {
            // The request's failure reason, or a default, becomes both the certificate error and
            // the task error. OperationFailed without a successor lets a later StartRekeyAsync
            // reset and start again.
            predecessor.OperationalStatusKind = CertificateOperationalStatusKind.OperationFailed;
            predecessor.RekeyErrorMessage = request.FailureReason ?? "Replacement certificate issuance failed.";
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await FailTaskAsync(db, task, predecessor.RekeyErrorMessage, ct).ConfigureAwait(false);
            return true;
        }

        if (request.Status == CertificateRequestStatusKind.Denied)
        {
            predecessor.OperationalStatusKind = CertificateOperationalStatusKind.OperationFailed;
            predecessor.RekeyErrorMessage = request.FailureReason
                ?? "Replacement certificate issuance was denied by policy.";
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await FailTaskAsync(db, task, predecessor.RekeyErrorMessage, ct).ConfigureAwait(false);
            return true;
        }

        if (request.Status == CertificateRequestStatusKind.Issued
            && await TryCompleteReplacementLinkageAsync(db, task, predecessor, payload, request, ct).ConfigureAwait(false))
        {
            return true;
        }

        // Still in progress at the CA, so the task goes back to Pending and is picked up on a
        // later pass.
        if (request.Status is CertificateRequestStatusKind.Pending
            or CertificateRequestStatusKind.Issuing)
        {
            logger.LogDebug(
                "Re-key issue task {TaskId} re-queued while replacement request {RequestId} is {RequestStatus}.",
                task.Id,
                request.Id,
                CertificateRequestStatusFormatting.ToJsonStatus(request.Status));
            await RequeueTaskAsync(db, task, ct).ConfigureAwait(false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Runs the completion handler for the issued replacement, which uses its own context and
    /// saves. It then reloads the predecessor so this context sees the link before deciding. The
    /// handler also closes this Running issue task through CompleteOpenTaskAsync, and completing it
    /// again here writes the final payload.
    /// </summary>
    private async Task<bool> TryCompleteReplacementLinkageAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        CertificateEntity predecessor,
        RekeyTaskPayload payload,
        CertificateRequestEntity request,
        CancellationToken ct)
    {
        if (request.Status != CertificateRequestStatusKind.Issued)
        {
            return false;
        }

        var replacement = await db.Certificates.AsNoTracking()
            .FirstOrDefaultAsync(c => c.IdCertificateRequest == request.Id && c.DeletedAt == null, ct)
            .ConfigureAwait(false);
        if (replacement is null)
        {
            return false;
        }

        // Returns false unless the predecessor is still Re-key pending, so an Issued request is
        // not linked to a predecessor in another state.
        if (predecessor.OperationalStatusKind != CertificateOperationalStatusKind.ReKeyPending)
        {
            return false;
        }

        await OnCertificateIssuedAsync(replacement.Id, request.Id, ct).ConfigureAwait(false);
        await ReloadPredecessorAsync(db, predecessor, ct).ConfigureAwait(false);
        if (predecessor.OperationalStatusKind == CertificateOperationalStatusKind.PendingRevocation
            || predecessor.IdSuccessorCertificate is not null)
        {
            await CompleteTaskAsync(db, task, JsonSerializer.Serialize(payload), ct).ConfigureAwait(false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Finds the replacement an agent issued for a client-supplied key. It takes the newest live
    /// certificate for the same agent and DNS name created at or after the re-key start, falling
    /// back to the predecessor's creation time. For a start at 09:00, a certificate from 08:59 is
    /// ignored and one from 09:05 is preferred over one from 09:02.
    /// </summary>
    private async Task<bool> TryLinkClientSuppliedReplacementAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        CertificateEntity predecessor,
        RekeyTaskPayload payload,
        CancellationToken ct)
    {
        if (predecessor.IdSuccessorCertificate is not null)
        {
            return false;
        }

        var rekeyStartedAt = predecessor.RekeyStartedAtUtc ?? predecessor.CreatedAtUtc;
        var replacement = await db.Certificates.AsNoTracking()
            .Where(c =>
                c.Id != predecessor.Id
                && c.IdAgent == predecessor.IdAgent
                && c.PrimaryDNSName == predecessor.PrimaryDNSName
                && c.DeletedAt == null
                && c.CreatedAtUtc >= rekeyStartedAt)
            .OrderByDescending(c => c.CreatedAtUtc)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
        if (replacement is null)
        {
            return false;
        }

        // If the replacement's request id is empty, the handler returns without linking, the
        // reload finds nothing new and the caller requeues.
        await OnCertificateIssuedAsync(replacement.Id, replacement.IdCertificateRequest, ct).ConfigureAwait(false);
        await ReloadPredecessorAsync(db, predecessor, ct).ConfigureAwait(false);
        if (predecessor.OperationalStatusKind == CertificateOperationalStatusKind.PendingRevocation
            || predecessor.IdSuccessorCertificate is not null)
        {
            await CompleteTaskAsync(db, task, JsonSerializer.Serialize(payload), ct).ConfigureAwait(false);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Copies the four fields the handler may have changed from an untracked snapshot onto the
    /// tracked entity, so later checks and saves in this context see them. If the certificate was
    /// deleted meanwhile, the entity is left as it was.
    /// </summary>
    private static async Task ReloadPredecessorAsync(
        AlreLioDbContext db,
        CertificateEntity predecessor,
        CancellationToken ct)
    {
        var snapshot = await db.Certificates.AsNoTracking()
            .FirstOrDefaultAsync(c => c.Id == predecessor.Id && c.DeletedAt == null, ct)
            .ConfigureAwait(false);
        if (snapshot is null)
        {
            return;
        }

        predecessor.OperationalStatusKind = snapshot.OperationalStatusKind;
        predecessor.IdSuccessorCertificate = snapshot.IdSuccessorCertificate;
        predecessor.IdPendingReplacementRequest = snapshot.IdPendingReplacementRequest;
        predecessor.RekeyErrorMessage = snapshot.RekeyErrorMessage;
    }

    /// <summary>
    /// When several certificates for the same agent and DNS name are Re-key pending, the one with
    /// the latest re-key start wins, using creation time when no start was recorded.
    /// </summary>
    private static async Task<CertificateEntity?> FindPendingRekeyPredecessorForSuccessorAsync(
        AlreLioDbContext db,
        CertificateEntity successor,
        CancellationToken ct)
    {
        return await db.Certificates
            .Where(c =>
                c.Id != successor.Id
                && c.IdAgent == successor.IdAgent
                && c.PrimaryDNSName == successor.PrimaryDNSName
                && c.DeletedAt == null
                && c.OperationalStatusKind == CertificateOperationalStatusKind.ReKeyPending)
            .OrderByDescending(c => c.RekeyStartedAtUtc ?? c.CreatedAtUtc)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns stale <see cref="AlreLioTaskStatus.Running"/> re-key rows to
    /// <see cref="AlreLioTaskStatus.Pending"/> so <see cref="TryExecuteNextPendingRekeyTaskAsync"/> can claim them.
    /// </summary>
    private async Task ReclaimStaleRunningRekeyTasksAsync(CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var rekeyTaskTypes = new[] { "certificate.rekey.issue", "certificate.rekey.revoke" };
        // A Running task with no start time, or one started at least SchedulableRunningTaskMaxAge
        // ago, is treated as abandoned and becomes claimable again.
        var staleBefore = DateTime.UtcNow.Subtract(
            AlreLioBackgroundTaskInFlightLimits.SchedulableRunningTaskMaxAge);

        var staleQuery = db.Tasks
            .Where(t => rekeyTaskTypes.Contains(t.TaskType) && t.Status == AlreLioTaskStatus.Running)
            .Where(t => t.StartedAt == null || t.StartedAt <= staleBefore);

        // Bulk update first; if the provider rejects ExecuteUpdateAsync, the same filter is loaded
        // and saved entity by entity.
        try
        {
            await staleQuery
                .ExecuteUpdateAsync(
                    s => s
                        .SetProperty(t => t.Status, AlreLioTaskStatus.Pending)
                        .SetProperty(t => t.StartedAt, (DateTime?)null),
                    ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            var stale = await staleQuery
                .ToListAsync(ct)
                .ConfigureAwait(false);
            if (stale.Count == 0)
            {
                return;
            }

            foreach (var task in stale)
            {
                task.Status = AlreLioTaskStatus.Pending;
                task.StartedAt = null;
            }

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Clearing StartedAt makes the task look unclaimed again; ExecuteAfterUtc is left as it was,
    /// so due-time rules still apply.
    /// </summary>
    private static async Task RequeueTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        CancellationToken ct)
    {
        task.Status = AlreLioTaskStatus.Pending;
        task.StartedAt = null;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Revokes the predecessor at the CA once its grace period and any retry backoff have passed,
    /// then marks it Revoked and completes the task. CA failures are retried with backoff up to a
    /// limit.
    /// </summary>
    private async Task ExecuteRevokeTaskAsync(Guid taskId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        if (task is null)
        {
            return;
        }

        var payload = DeserializePayload(task.PayloadJson);
        var predecessor = await db.Certificates.FirstOrDefaultAsync(
                c => c.Id == payload.CertificateId && c.DeletedAt == null,
                ct)
            .ConfigureAwait(false);
        if (predecessor is null)
        {
            // A deleted predecessor has nothing left to revoke, so the task simply completes.
            await CompleteTaskAsync(db, task, JsonSerializer.Serialize(payload), ct).ConfigureAwait(false);
            return;
        }

        // A predecessor that left pending revocation, for example because it was reset or already
        // revoked, also completes the task without contacting the CA.
        if (predecessor.OperationalStatusKind != CertificateOperationalStatusKind.PendingRevocation)
        {
            await CompleteTaskAsync(db, task, JsonSerializer.Serialize(payload), ct).ConfigureAwait(false);
            return;
        }

        var utcNow = DateTime.UtcNow;
        // The grace period is checked again at run time, since the certificate may not yet be
        // due when the task is claimed.
        if (predecessor.ScheduledRevokeAtUtc is not null && predecessor.ScheduledRevokeAtUtc > utcNow)
        {
            task.Status = AlreLioTaskStatus.Pending;
            task.StartedAt = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return;
        }

        // Failed attempts push RekeyNextRevokeAttemptAtUtc forward; until then the task returns to
        // Pending without counting another attempt.
        if (predecessor.RekeyNextRevokeAttemptAtUtc is not null
            && predecessor.RekeyNextRevokeAttemptAtUtc > utcNow)
        {
            task.Status = AlreLioTaskStatus.Pending;
            task.StartedAt = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return;
        }

        try
        {
            var outcome = await caOrchestrator.PerformRevocationAtCaAsync(
                    predecessor.Id,
                    predecessor.PendingRevocationReason,
                    ct)
                .ConfigureAwait(false);
            // A non-success outcome is turned into an exception so it goes through the same retry
            // path as thrown errors.
            if (!outcome.Succeeded)
            {
                throw new InvalidOperationException(outcome.ErrorMessage);
            }

            await caOrchestrator.RecordConfirmedRevocationAtCaAsync(
                    predecessor.Id,
                    predecessor.PendingRevocationReason,
                    outcome,
                    ct)
                .ConfigureAwait(false);

            // The predecessor is Revoked once revocation at the CA is confirmed, and the re-key
            // bookkeeping is cleared. RecordConfirmedRevocationAtCaAsync runs before this, so it
            // must be kept ahead of the status change.
            predecessor.OperationalStatusKind = CertificateOperationalStatusKind.Revoked;
            predecessor.ScheduledRevokeAtUtc = null;
            predecessor.PendingRevocationReason = null;
            predecessor.RekeyNextRevokeAttemptAtUtc = null;
            predecessor.RekeyErrorMessage = null;
            predecessor.RekeyRevokeAttemptCount = 0;
            predecessor.RekeyStartedAtUtc = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await CompleteTaskAsync(db, task, JsonSerializer.Serialize(payload), ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // For the attempt count after increment, n, the wait is min(60, 2^min(n,6)) minutes: 1
            // gives 2, 2 gives 4, 3 gives 8, 4 gives 16, 5 gives 32, and 6 or more gives 60. The
            // tenth consecutive failure marks the predecessor OperationFailed with its successor
            // still linked, a state StartRekeyAsync refuses to restart.
            predecessor.RekeyRevokeAttemptCount++;
            if (predecessor.RekeyRevokeAttemptCount >= 10)
            {
                predecessor.OperationalStatusKind = CertificateOperationalStatusKind.OperationFailed;
                predecessor.RekeyErrorMessage = "The predecessor certificate could not be revoked at the certificate authority.";
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
                await FailTaskAsync(db, task, predecessor.RekeyErrorMessage, ct).ConfigureAwait(false);
                logger.LogWarning(ex, "Re-key revoke exhausted retries for certificate {CertificateId}.", predecessor.Id);
                return;
            }

            var backoffMinutes = Math.Min(60, 1 << Math.Min(predecessor.RekeyRevokeAttemptCount, 6));
            predecessor.RekeyNextRevokeAttemptAtUtc = utcNow.AddMinutes(backoffMinutes);
            predecessor.RekeyErrorMessage = "Revocation at the certificate authority is pending retry.";
            await db.SaveChangesAsync(ct).ConfigureAwait(false);

            // The task returns to Pending with no error, so the selector takes it again once the
            // backoff time passes; the certificate keeps the retry message.
            task.Status = AlreLioTaskStatus.Pending;
            task.StartedAt = null;
            task.ErrorMessage = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Moves the task from Pending to Running only if it is still Pending and not scheduled for
    /// later. A zero row count means another worker claimed it or it is not due yet. The fallback
    /// is a tracked load and save for providers that reject ExecuteUpdateAsync.
    /// </summary>
    private static async Task<bool> TryClaimPendingTaskAsync(
        AlreLioDbContext db,
        Guid pendingId,
        DateTime startedAt,
        CancellationToken ct)
    {
        try
        {
            return await db.Tasks
                .Where(t =>
                    t.Id == pendingId &&
                    t.Status == AlreLioTaskStatus.Pending &&
                    (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt))
                .ExecuteUpdateAsync(
                    s => s
                        .SetProperty(t => t.Status, AlreLioTaskStatus.Running)
                        .SetProperty(t => t.StartedAt, startedAt)
                        .SetProperty(t => t.ErrorMessage, (string?)null),
                    ct)
                .ConfigureAwait(false) > 0;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            var task = await db.Tasks.FirstOrDefaultAsync(
                t => t.Id == pendingId &&
                     t.Status == AlreLioTaskStatus.Pending &&
                     (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt),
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
    /// Returns a failed re-key to a clean Active state by clearing every re-key and succession
    /// field, including the successor link. The change is only in memory until the caller saves.
    /// </summary>
    private static void ResetFailedRekeyState(CertificateEntity predecessor)
    {
        predecessor.OperationalStatusKind = CertificateOperationalStatusKind.Active;
        predecessor.IdPendingReplacementRequest = null;
        predecessor.PendingRevocationReason = null;
        predecessor.ScheduledRevokeAtUtc = null;
        predecessor.RekeyErrorMessage = null;
        predecessor.RekeyRevokeAttemptCount = 0;
        predecessor.RekeyNextRevokeAttemptAtUtc = null;
        predecessor.RekeyStartedAtUtc = null;
        predecessor.IdSuccessorCertificate = null;
        predecessor.SuccessorKind = null;
    }

    /// <summary>
    /// Malformed JSON makes JsonSerializer throw, and a null result or an empty certificate id is
    /// rejected too, so callers always get a usable id or an exception.
    /// </summary>
    private static RekeyTaskPayload DeserializePayload(string payloadJson)
    {
        var payload = JsonSerializer.Deserialize<RekeyTaskPayload>(payloadJson);
        if (payload is null || payload.CertificateId == Guid.Empty)
        {
            throw new InvalidOperationException("Re-key task payload is invalid.");
        }

        return payload;
    }

    /// <summary>
    /// Returns the id of an open task of this type for the certificate if one exists. Otherwise it
    /// adds a Pending row whose payload holds the certificate id and saves at once, which also
    /// writes any other changes tracked in the same context.
    /// </summary>
    private static async Task<Guid> CreatePendingTaskAsync(
        AlreLioDbContext db,
        string taskType,
        Guid certificateId,
        string requestedBy,
        string? correlationId,
        CancellationToken ct)
    {
        // Payloads are matched by whether they contain the certificate id, so repeated calls for
        // one certificate share a single open task of each type.
        var existingTaskId = await AlreLioOpenTaskLookup.FindOpenTaskIdByPayloadJsonAsync(
            db,
            taskType,
            json => AlreLioOpenTaskLookup.PayloadJsonContainsGuid(json, certificateId),
            ct).ConfigureAwait(false);
        if (existingTaskId is { } deduplicatedTaskId)
        {
            return deduplicatedTaskId;
        }

        var payload = JsonSerializer.Serialize(new RekeyTaskPayload(certificateId));
        var row = new AlreLioTaskEntity
        {
            Id = Guid.NewGuid(),
            TaskType = taskType,
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = requestedBy,
            PayloadJson = payload,
            CreatedAt = DateTime.UtcNow,
            CorrelationId = correlationId,
        };
        db.Tasks.Add(row);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return row.Id;
    }

    /// <summary>
    /// Loads all open tasks of the type and matches the certificate id as a lowercase hyphenated
    /// GUID inside the payload, which is how System.Text.Json writes a Guid. Both Pending and
    /// Running tasks are closed. Nothing is saved here; the caller's next save writes the changes.
    /// </summary>
    private static async Task CompleteOpenTaskAsync(
        AlreLioDbContext db,
        string taskType,
        Guid certificateId,
        CancellationToken ct)
    {
        var certificateIdLiteral = certificateId.ToString("D");
        var tasks = await db.Tasks
            .Where(t => t.TaskType == taskType
                        && (t.Status == AlreLioTaskStatus.Pending ||
                            t.Status == AlreLioTaskStatus.Running))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var matching = tasks
            .Where(t => t.PayloadJson.Contains(certificateIdLiteral, StringComparison.Ordinal))
            .ToList();

        var utcNow = DateTime.UtcNow;
        foreach (var task in matching)
        {
            task.Status = AlreLioTaskStatus.Completed;
            task.CompletedAt = utcNow;
            task.StartedAt = null;
            task.ErrorMessage = null;
        }
    }

    /// <summary>
    /// Replaces the payload with the given text and marks the task Completed. StartedAt is kept, so
    /// the run start stays on the row.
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
    /// Marks the task Failed with the given message and saves it together with anything else
    /// tracked in the context.
    /// </summary>
    private static async Task FailTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string errorMessage,
        CancellationToken ct)
    {
        task.Status = AlreLioTaskStatus.Failed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = errorMessage;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Detects races where two re-key starts passed pre-checks before either persisted; active replacement
    /// issuance is enforced by filtered unique indexes in PostgreSQL.
    /// </summary>
    private static bool IsActiveRekeyIssuanceUniqueViolation(DbUpdateException ex)
    {
        // Walks the whole inner-exception chain because the provider error may be wrapped more
        // than once. Only a unique violation whose constraint name contains the fragment below,
        // ignoring case, counts.
        for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
        {
            if (inner is PostgresException { SqlState: PostgresErrorCodes.UniqueViolation } pg)
            {
                if (pg.ConstraintName?.Contains(
                        "id_certificate_client_primary_dns_name",
                        StringComparison.OrdinalIgnoreCase) is true)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Uses a fresh context because the context that ran the task has been disposed. A task that
    /// has disappeared is ignored.
    /// </summary>
    private async Task MarkTaskFailedAsync(Guid taskId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        if (task is not null)
        {
            await FailTaskAsync(db, task, RekeyTaskUnexpectedFailure, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Durable re-key workflow step; stores the predecessor certificate id in <c>PayloadJson</c>.</summary>
    private sealed record RekeyTaskPayload(Guid CertificateId);
}
