/*
 * Revokes certificates through queued "certificate.revoke" task rows. StartRevokeAsync checks the
 * request and the certificate's status, then saves a Pending task together with the certificate
 * moved to PendingRevocation. It then tries at once to run the next queued task.
 * TryExecuteNextPendingRevokeTaskAsync first returns stale Running tasks to Pending, picks the
 * earliest-created due Pending task, claims it with a conditional update, and runs it. Execution
 * asks the CA revocation service to revoke, records the confirmed revocation, then saves the task
 * as Completed or Failed along with the certificate status. Each step creates its own DbContext
 * from the factory, so steps share state only through the database.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Data.Persistence.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>Orchestrates certificate revocation via <c>certificate.revoke</c> tasks.</summary>
public sealed class CertificateRevokeService : ICertificateRevokeService
{
    /// <summary>
    /// Running revoke tasks whose StartedAt is older than this are treated as abandoned and set
    /// back to Pending; a task started 20 minutes ago is reclaimed on the next pass, while one
    /// started 10 minutes ago is left alone.
    /// </summary>
    private static readonly TimeSpan StaleRunningThreshold = TimeSpan.FromMinutes(15);

    /// <summary>
    /// Every operation opens its own short-lived context, so the nested follow-up in
    /// StartRevokeAsync never shares tracked entities with the caller's context.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
    private readonly ICertificateCaRevocationService caRevocation;
    private readonly ILogger<CertificateRevokeService> logger;

    public CertificateRevokeService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        ICertificateCaRevocationService caRevocation,
        ILogger<CertificateRevokeService> logger)
    {
        this.dbFactory = dbFactory;
        this.caRevocation = caRevocation;
        this.logger = logger;
    }

    /// <summary>
    /// Throws ArgumentException for an empty id or a blank requestedBy, and
    /// InvalidOperationException when the certificate is missing, already revoked, already pending,
    /// in a re-key state, or already has an open revoke task.
    /// </summary>
    public async Task<StartCertificateRevokeResult> StartRevokeAsync(
        Guid certificateId,
        string revocationReason,
        string requestedBy,
        string correlationId,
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

        // Soft-deleted certificates (DeletedAt set) are treated the same as missing ones.
        var certificate = await db.Certificates
            .FirstOrDefaultAsync(c => c.Id == certificateId && c.DeletedAt == null, ct)
            .ConfigureAwait(false);

        if (certificate is null)
        {
            throw new InvalidOperationException("Certificate was not found.");
        }

        // Only these four statuses are rejected here; any other status, such as Active, falls
        // through to the open-task check.
        switch (certificate.OperationalStatusKind)
        {
            case CertificateOperationalStatusKind.Revoked:
                throw new InvalidOperationException("Certificate is already revoked.");
            case CertificateOperationalStatusKind.PendingRevocation:
                throw new InvalidOperationException("Certificate revocation is already pending.");
            case CertificateOperationalStatusKind.ReKeyPending:
            case CertificateOperationalStatusKind.RekeyFailed:
                throw new InvalidOperationException("Certificate is in a re-key workflow. Complete or cancel re-key before revoking at the CA.");
        }

        // Catches an open revoke task for this certificate even when the certificate's status no
        // longer shows PendingRevocation, so the same certificate is not queued twice.
        if (await AlreLioOpenTaskLookup.HasOpenTaskAsync<CertificateRevokeTaskPayload>(
                db,
                "certificate.revoke",
                openPayload => openPayload.CertificateId == certificateId,
                CertificateRevokeTaskPayload.Deserialize,
                ct).ConfigureAwait(false))
        {
            throw new InvalidOperationException("Certificate revocation is already pending.");
        }

        // A blank reason defaults to "key_compromise"; otherwise it is trimmed, so "  superseded "
        // becomes "superseded". The same label goes into both the task payload and the
        // certificate.
        var revocationReasonLabel = string.IsNullOrWhiteSpace(revocationReason)
            ? "key_compromise"
            : revocationReason.Trim();

        var now = DateTime.UtcNow;
        var taskId = Guid.NewGuid();
        var payload = new CertificateRevokeTaskPayload
        {
            CertificateId = certificate.Id,
            PrimaryDNSName = certificate.PrimaryDNSName,
            RevocationReason = revocationReasonLabel,
        };

        // The task insert and the certificate status change are saved by the single
        // SaveChangesAsync below, so either both are stored or neither is.
        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = taskId,
            TaskType = "certificate.revoke",
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = requestedBy.Trim(),
            PayloadJson = payload.ToJson(),
            PreviousStateJson = null,
            CreatedAt = now,
            CorrelationId = correlationId,
        });

        certificate.OperationalStatusKind = CertificateOperationalStatusKind.PendingRevocation;
        certificate.PendingRevocationReason = revocationReasonLabel;

        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // Tries to run a queued revoke right away. Any failure here is only logged, because the
        // task and the PendingRevocation status are already saved and a later worker pass can
        // still execute it.
        try
        {
            await TryExecuteNextPendingRevokeTaskAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the caller still gets a result for a queued
            // revoke.
            logger.LogWarning(ex, "Revoke worker follow-up after start revoke failed for certificate {CertificateId}.", certificateId);
        }

        // Reads the status again, untracked, because the follow-up used its own context and may
        // already have moved the certificate to Revoked. The tracked entity in this context would
        // still show PendingRevocation.
        var statusKind = await db.Certificates
            .AsNoTracking()
            .Where(c => c.Id == certificateId)
            .Select(c => c.OperationalStatusKind)
            .FirstAsync(ct)
            .ConfigureAwait(false);

        // The follow-up runs the earliest due task, which may belong to another certificate, so
        // the returned status can be either Revoked or still PendingRevocation.
        return new StartCertificateRevokeResult(certificate.Id, taskId, statusKind.ToStorageValue());
    }

    /// <summary>
    /// Returns true only when this call both claimed and executed a task. It returns false when no
    /// task is due or when another worker claimed the chosen task first. Stale Running tasks are
    /// reclaimed first so they can be picked in this same pass.
    /// </summary>
    public async Task<bool> TryExecuteNextPendingRevokeTaskAsync(CancellationToken ct = default)
    {
        await ReclaimStaleRunningTasksAsync(ct).ConfigureAwait(false);

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Only the id is read, untracked; whether the task is still Pending is checked again
        // atomically by the claim.
        var pendingId = await db.Tasks
            .AsNoTracking()
            .Where(t => t.TaskType == "certificate.revoke"
                && t.Status == AlreLioTaskStatus.Pending)
            .WhereDueForExecution(DateTime.UtcNow)
            .OrderBy(t => t.CreatedAt)
            .Select(t => t.Id)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // Guid.Empty is the default from FirstOrDefaultAsync and means no due task was found.
        if (pendingId == Guid.Empty)
        {
            return false;
        }

        var claimAt = DateTime.UtcNow;
        // The claim updates the row only if it is still Pending and due; when two workers pick the
        // same id, only one sees a row updated.
        if (!await TryClaimPendingTaskAsync(db, pendingId, claimAt, ct).ConfigureAwait(false))
        {
            return false;
        }

        // Execution reloads the task in a fresh context, because the claim updated the row
        // directly in the database.
        await ExecuteClaimedTaskAsync(pendingId, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Every path except a missing task row ends with the task saved as Completed or Failed. Any
    /// certificate changes made before that are saved in the same call.
    /// </summary>
    private async Task ExecuteClaimedTaskAsync(Guid taskId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        if (task is null)
        {
            return;
        }

        CertificateRevokeTaskPayload payload;
        try
        {
            payload = CertificateRevokeTaskPayload.Deserialize(task.PayloadJson);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Certificate revoke task {TaskId} has invalid payload.", taskId);
            // The certificate is not touched here, so it keeps whatever status it had, typically
            // PendingRevocation.
            await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
            return;
        }

        var certificate = await db.Certificates
            .FirstOrDefaultAsync(c => c.Id == payload.CertificateId && c.DeletedAt == null, ct)
            .ConfigureAwait(false);

        if (certificate is null)
        {
            await FailTaskAsync(db, task, "Certificate was not found.", ct).ConfigureAwait(false);
            return;
        }

        // A certificate that is already revoked needs no CA call; the task is simply completed.
        if (certificate.OperationalStatusKind == CertificateOperationalStatusKind.Revoked)
        {
            await CompleteTaskAsync(db, task, ct).ConfigureAwait(false);
            return;
        }

        // Only a certificate still in PendingRevocation is sent to the CA. Any other status means
        // the workflow was changed while the task was queued.
        if (certificate.OperationalStatusKind != CertificateOperationalStatusKind.PendingRevocation)
        {
            await FailTaskAsync(db, task, "Certificate is not awaiting revocation at the certificate authority.", ct).ConfigureAwait(false);
            return;
        }

        CaRevocationOutcome revokeOutcome;
        try
        {
            // On success the outcome is later passed to RecordConfirmedRevocationAtCaAsync.
            revokeOutcome = await caRevocation.PerformRevocationAtCaAsync(payload.CertificateId, payload.RevocationReason, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Certificate revoke task {TaskId} failed while revoking certificate {CertificateId}.", taskId, payload.CertificateId);
            // The CA did not revoke, so the certificate goes back to Active (saved together with
            // the Failed task) and a new revoke can be requested.
            certificate.OperationalStatusKind = CertificateOperationalStatusKind.Active;
            certificate.PendingRevocationReason = null;
            await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
            return;
        }

        // The CA call returned a failure without throwing. The certificate goes back to Active, as
        // in the exception path, and a blank ErrorMessage is replaced with the generic operator
        // text.
        if (!revokeOutcome.Succeeded)
        {
            certificate.OperationalStatusKind = CertificateOperationalStatusKind.Active;
            certificate.PendingRevocationReason = null;
            await FailTaskAsync(db, task, SanitizeOperatorMessage(revokeOutcome.ErrorMessage), ct).ConfigureAwait(false);
            return;
        }

        // The revocation has already succeeded at the CA at this point. If recording it fails, the
        // task is marked Failed while the certificate is still marked Revoked.
        try
        {
            await caRevocation.RecordConfirmedRevocationAtCaAsync(
                payload.CertificateId,
                payload.RevocationReason,
                revokeOutcome,
                ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Certificate revoke task {TaskId} failed while recording CA revocation state for certificate {CertificateId}.", taskId, payload.CertificateId);
            // PendingRevocationReason is left as set by StartRevokeAsync.
            certificate.OperationalStatusKind = CertificateOperationalStatusKind.Revoked;
            await FailTaskAsync(db, task, "The operation could not be completed. Try again or contact support.", ct).ConfigureAwait(false);
            return;
        }

        // The reason stays on PendingRevocationReason and is saved together with the Completed
        // task in CompleteTaskAsync.
        certificate.OperationalStatusKind = CertificateOperationalStatusKind.Revoked;
        certificate.PendingRevocationReason = payload.RevocationReason;
        await CompleteTaskAsync(db, task, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses a bulk ExecuteUpdateAsync. When the provider rejects that call with
    /// NotSupportedException or InvalidOperationException, it loads the matching rows, edits them,
    /// and saves them instead.
    /// </summary>
    private async Task ReclaimStaleRunningTasksAsync(CancellationToken ct)
    {
        var staleBefore = DateTime.UtcNow.Subtract(StaleRunningThreshold);
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // The query is only composed here, so the fallback below can run the same filter again.
        // Rows with a null StartedAt are never reclaimed.
        var staleQuery = db.Tasks.Where(t =>
            t.TaskType == "certificate.revoke"
            && t.Status == AlreLioTaskStatus.Running
            && t.StartedAt != null
            && t.StartedAt < staleBefore);

        int reclaimed;
        try
        {
            reclaimed = await staleQuery.ExecuteUpdateAsync(setters => setters
                .SetProperty(t => t.Status, AlreLioTaskStatus.Pending)
                .SetProperty(t => t.StartedAt, _ => null),
                ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            // Fallback path: loads the stale rows as tracked entities so SaveChangesAsync writes
            // the same Status and StartedAt changes.
            var staleTasks = await staleQuery.ToListAsync(ct).ConfigureAwait(false);
            foreach (var staleTask in staleTasks)
            {
                staleTask.Status = AlreLioTaskStatus.Pending;
                staleTask.StartedAt = null;
            }

            reclaimed = staleTasks.Count;
            if (reclaimed > 0)
            {
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }
        }

        if (reclaimed > 0)
        {
            logger.LogWarning("Reclaimed {Count} stale running certificate.revoke task(s) back to pending.", reclaimed);
        }
    }

    /// <summary>
    /// Runs the claim in the caller's context. It rechecks Pending status and ExecuteAfterUtc
    /// against startedAt, so a task whose run time was moved later after it was picked is not
    /// claimed. Any ErrorMessage left on the row is cleared.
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
                .Where(t => t.Id == pendingId && t.Status == AlreLioTaskStatus.Pending
                    && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt))
                .ExecuteUpdateAsync(setters => setters
                    .SetProperty(t => t.Status, AlreLioTaskStatus.Running)
                    .SetProperty(t => t.StartedAt, startedAt)
                    .SetProperty(t => t.ErrorMessage, _ => null),
                    ct)
                .ConfigureAwait(false);

            return updated > 0;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            // Fallback for providers that reject ExecuteUpdateAsync: finds the row with the same
            // condition and marks it Running through change tracking.
            var pendingTask = await db.Tasks
                .FirstOrDefaultAsync(t => t.Id == pendingId && t.Status == AlreLioTaskStatus.Pending
                    && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt), ct)
                .ConfigureAwait(false);
            if (pendingTask is null)
            {
                return false;
            }

            pendingTask.Status = AlreLioTaskStatus.Running;
            pendingTask.StartedAt = startedAt;
            pendingTask.ErrorMessage = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return true;
        }
    }

    /// <summary>
    /// SaveChangesAsync also writes any certificate changes already made in this context, so status
    /// and task outcome are stored together.
    /// </summary>
    private static async Task CompleteTaskAsync(AlreLioDbContext db, AlreLioTaskEntity task, CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        task.Status = AlreLioTaskStatus.Completed;
        task.CompletedAt = now;
        task.ErrorMessage = null;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The message is passed through SanitizeOperatorMessage, so a blank message becomes the
    /// generic operator text.
    /// </summary>
    private static async Task FailTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string errorMessage,
        CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        task.Status = AlreLioTaskStatus.Failed;
        task.CompletedAt = now;
        task.ErrorMessage = SanitizeOperatorMessage(errorMessage);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// A null or whitespace message becomes the generic operator text; anything else is trimmed, so
    /// " CA busy " becomes "CA busy".
    /// </summary>
    private static string SanitizeOperatorMessage(string message)
    {
        return string.IsNullOrWhiteSpace(message)
            ? "The operation could not be completed. Try again or contact support."
            : message.Trim();
    }

    /// <summary>Blocking wrapper for <see cref="TryExecuteNextPendingRevokeTaskAsync"/>.</summary>
    public bool TryExecuteNextPendingRevokeTask(CancellationToken ct = default)
    {
        // Hands the async method to SyncOverAsync.Run and returns its bool result.
        return AlreLio.Shared.Hosting.SyncOverAsync.Run(() => TryExecuteNextPendingRevokeTaskAsync(ct));
    }
}
