/*
 * Queues and runs certificate CA status refresh jobs as rows in the shared task table.
 * StartRefreshAsync validates its input and refuses to add a task when an open refresh task's
 * payload already holds the certificate id. Otherwise it writes a Pending task and makes one
 * inline attempt to run the next due pending task. TryExecuteNextPendingRefreshTaskAsync puts
 * stuck Running tasks back to Pending, claims one pending task with a conditional update, then
 * runs the orchestrator refresh and marks the task Completed or Failed.
 * EnqueueDueScheduledRefreshesAsync picks certificates whose check is due or that have no CA
 * state, and starts scheduled refreshes for them. Each step opens its own short-lived context from
 * the factory.
 */
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Api;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class CertificateCaStatusRefreshService : ICertificateCaStatusRefreshService
{
	/// <summary>
	/// Identifies this service's rows in the shared task table; every query and insert here filters
	/// or stamps by it.
	/// </summary>
	private const string RefreshTaskType = "certificate.ca_status.refresh";
	/// <summary>
	/// Stored on failed tasks in place of raw exception text whenever the failure is not an
	/// InvalidOperationException from the refresh.
	/// </summary>
	private const string OperationFailedMessage = "The operation could not be completed. Try again or contact support.";

	/// <summary>
	/// A Running task whose StartedAt is older than this is put back to Pending. For example, a
	/// task started at 10:00 is reclaimed by any execute attempt after 10:15.
	/// </summary>
	private static readonly TimeSpan StaleRunningThreshold = TimeSpan.FromMinutes(15);

	private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
	private readonly CertificateCaStateOrchestrator _orchestrator;
	private readonly ILogger<CertificateCaStatusRefreshService> _logger;

	public CertificateCaStatusRefreshService(
		IDbContextFactory<AlreLioDbContext> dbFactory,
		CertificateCaStateOrchestrator orchestrator,
		ILogger<CertificateCaStatusRefreshService> logger)
	{
		_dbFactory = dbFactory;
		_orchestrator = orchestrator;
		_logger = logger;
	}

	public async Task<StartCertificateCaStatusRefreshResult> StartRefreshAsync(
		Guid certificateId,
		string requestedBy,
		string trigger,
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

		if (string.IsNullOrWhiteSpace(trigger))
		{
			throw new ArgumentException("trigger is required.", nameof(trigger));
		}

		// Exact, case-sensitive match, so "Manual" or " manual" is rejected.
		if (trigger != "scheduled" && trigger != "manual")
		{
			throw new ArgumentException("trigger must be scheduled or manual.", nameof(trigger));
		}

		await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		// Soft-deleted certificates (DeletedAt set) are treated the same as missing ones.
		var certificate = await db.Certificates
			.FirstOrDefaultAsync(c => c.Id == certificateId && c.DeletedAt == null, ct)
			.ConfigureAwait(false);
		if (certificate is null)
		{
			// Scheduled enqueueing catches this exception type and only logs it at debug level.
			throw new InvalidOperationException("Certificate was not found.");
		}

		// The conflict exception is what scheduled enqueueing swallows silently for certificates
		// that already have a queued or running task.
		if (await HasOpenRefreshTaskAsync(db, certificateId, ct).ConfigureAwait(false))
		{
			throw new CertificateCaStatusRefreshConflictException(
				"A CA status refresh is already queued or running for this certificate.");
		}

		var utcNow = DateTime.UtcNow;
		var taskId = Guid.NewGuid();
		var payload = new CertificateCaStatusRefreshTaskPayload
		{
			CertificateId = certificate.Id,
			PrimaryDNSName = certificate.PrimaryDNSName,
			Trigger = trigger
		};

		db.Tasks.Add(new AlreLioTaskEntity
		{
			Id = taskId,
			TaskType = RefreshTaskType,
			Status = AlreLioTaskStatus.Pending,
			RequestedBy = requestedBy.Trim(),
			PayloadJson = payload.ToJson(),
			PreviousStateJson = null,
			CreatedAt = utcNow,
			CorrelationId = correlationId
		});

		// Saved before the inline run below, because that run reads pending tasks through a
		// separate context and can only see committed rows.
		await db.SaveChangesAsync(ct).ConfigureAwait(false);

		try
		{
			// Runs the oldest due pending task, which may belong to another certificate. A failure
			// here is only logged: the new task stays Pending for a later worker, and the caller
			// still gets its id.
			await TryExecuteNextPendingRefreshTaskAsync(ct).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogWarning(
				ex,
				"CA status refresh worker follow-up after start refresh failed for certificate {CertificateId}.",
				certificateId);
		}

		return new StartCertificateCaStatusRefreshResult(certificate.Id, taskId);
	}

	public async Task<bool> TryExecuteNextPendingRefreshTaskAsync(CancellationToken ct = default)
	{
		// Reclaiming first lets tasks abandoned past the threshold be picked up in this same pass.
		await ReclaimStaleRunningTasksAsync(ct).ConfigureAwait(false);

		Guid pendingId;
		await using (var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
		{
			// Oldest CreatedAt first, so tasks run roughly in the order they were queued.
			pendingId = await db.Tasks
				.AsNoTracking()
				.Where(t => t.TaskType == RefreshTaskType
					&& t.Status == AlreLioTaskStatus.Pending)
				.WhereDueForExecution(DateTime.UtcNow)
				.OrderBy(t => t.CreatedAt)
				.Select(t => t.Id)
				.FirstOrDefaultAsync(ct)
				.ConfigureAwait(false);

			// FirstOrDefaultAsync over Guid yields Guid.Empty when no task matches, which means
			// nothing is due.
			if (pendingId == Guid.Empty)
			{
				return false;
			}

			var startedAt = DateTime.UtcNow;
			// Another caller may have claimed this row since it was read. In that case this call
			// returns false rather than trying the next task.
			if (!await TryClaimPendingTaskAsync(db, pendingId, startedAt, ct).ConfigureAwait(false))
			{
				return false;
			}
		}

		// Runs after the claim context is disposed; ExecuteClaimedTaskAsync loads the task again
		// in its own context.
		await ExecuteClaimedTaskAsync(pendingId, ct).ConfigureAwait(false);
		return true;
	}

	public async Task EnqueueDueScheduledRefreshesAsync(int batchSize, CancellationToken ct = default)
	{
		// Zero or negative sizes are rejected before any database work.
		if (batchSize <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(batchSize));
		}

		var dueCertificateIds = await ListDueCertificateIdsAsync(batchSize, ct).ConfigureAwait(false);

		foreach (var certificateId in dueCertificateIds)
		{
			ct.ThrowIfCancellationRequested();
			try
			{
				// Each start also makes one inline execution attempt, so a batch can execute tasks
				// as well as queue them.
				await StartRefreshAsync(
					certificateId,
					"system",
					"scheduled",
					correlationId: null,
					ct: ct).ConfigureAwait(false);
			}
			catch (CertificateCaStatusRefreshConflictException)
			{
				// Already queued or running.
			}
			catch (InvalidOperationException ex)
			{
				_logger.LogDebug(
					ex,
					"Skipping scheduled CA status refresh enqueue for certificate {CertificateId}.",
					certificateId);
			}
			catch (Exception ex)
			{
				_logger.LogWarning(
					ex,
					"Scheduled CA status refresh enqueue failed for certificate {CertificateId}.",
					certificateId);
			}
		}
	}

	private async Task<List<Guid>> ListDueCertificateIdsAsync(int batchSize, CancellationToken ct)
	{
		var utcNow = DateTime.UtcNow;
		await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		// Certificates in the "unsupported" or "pending_revocation" states are never scheduled.
		// The coalesce sorts a null NextCheckAtUtc as DateTime.MinValue, so never-checked states
		// come first.
		var dueIds = await db.CertificateCaStates
			.AsNoTracking()
			.Where(x => x.StatusKind != "unsupported"
				&& x.StatusKind != "pending_revocation"
				&& (x.NextCheckAtUtc == null || x.NextCheckAtUtc <= utcNow)
				&& db.Certificates.Any(c => c.Id == x.IdCertificate && c.DeletedAt == null))
			.OrderBy(x => x.NextCheckAtUtc ?? DateTime.MinValue)
			.Select(x => x.IdCertificate)
			.Take(batchSize)
			.ToListAsync(ct)
			.ConfigureAwait(false);

		// Free slots go to live certificates that have no CA state row at all, newest first. For
		// example, with batchSize 10 and 7 due ids, up to 3 such certificates are added.
		if (dueIds.Count < batchSize)
		{
			var missingState = await db.Certificates
				.AsNoTracking()
				.Where(c => c.DeletedAt == null && !db.CertificateCaStates.Any(s => s.IdCertificate == c.Id))
				.OrderByDescending(c => c.CreatedAtUtc)
				.Select(c => c.Id)
				.Take(batchSize - dueIds.Count)
				.ToListAsync(ct)
				.ConfigureAwait(false);

			dueIds.AddRange(missingState);
		}

		// Drops any certificate id that appears more than once before starting refreshes.
		return dueIds.Distinct().ToList();
	}

	private async Task ReclaimStaleRunningTasksAsync(CancellationToken ct)
	{
		var staleBefore = DateTime.UtcNow.Subtract(StaleRunningThreshold);
		await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

		var staleQuery = db.Tasks
			.Where(t => t.TaskType == RefreshTaskType
				&& t.Status == AlreLioTaskStatus.Running
				&& t.StartedAt != null
				&& t.StartedAt < staleBefore);

		int reclaimed;
		try
		{
			// A single bulk statement resets every stale row. If the provider rejects bulk updates
			// with one of these two exceptions, the same rows are loaded and changed through
			// change tracking instead.
			reclaimed = await staleQuery.ExecuteUpdateAsync(
				s => s.SetProperty(t => t.Status, AlreLioTaskStatus.Pending)
					.SetProperty(t => t.StartedAt, (DateTime?)null),
				ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
		{
			var stale = await staleQuery.ToListAsync(ct).ConfigureAwait(false);
			foreach (var row in stale)
			{
				row.Status = AlreLioTaskStatus.Pending;
				row.StartedAt = null;
			}

			reclaimed = stale.Count;
			if (reclaimed > 0)
			{
				await db.SaveChangesAsync(ct).ConfigureAwait(false);
			}
		}

		if (reclaimed > 0)
		{
			_logger.LogWarning(
				"Reclaimed {Count} stale running certificate.ca_status.refresh task(s) back to pending.",
				reclaimed);
		}
	}

	private static async Task<bool> TryClaimPendingTaskAsync(
		AlreLioDbContext db,
		Guid pendingId,
		DateTime startedAt,
		CancellationToken ct)
	{
		try
		{
			// The Status and due-time conditions make this the claim: only a row that is still
			// Pending and due changes, so a caller whose update touches zero rows did not get the
			// task. Any earlier ErrorMessage is cleared.
			var updated = await db.Tasks
				.Where(t => t.Id == pendingId
					&& t.Status == AlreLioTaskStatus.Pending
					&& (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt))
				.ExecuteUpdateAsync(
					s => s.SetProperty(t => t.Status, AlreLioTaskStatus.Running)
						.SetProperty(t => t.StartedAt, startedAt)
						.SetProperty(t => t.ErrorMessage, (string?)null),
					ct).ConfigureAwait(false);
			return updated > 0;
		}
		catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
		{
			// Fallback for providers without bulk updates: it re-reads the row under the same
			// conditions, then saves the change through tracking.
			var task = await db.Tasks
				.FirstOrDefaultAsync(t => t.Id == pendingId
					&& t.Status == AlreLioTaskStatus.Pending
					&& (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt), ct)
				.ConfigureAwait(false);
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

	private async Task ExecuteClaimedTaskAsync(Guid taskId, CancellationToken ct)
	{
		await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
		// The task row has vanished since it was claimed, so there is nothing to mark.
		if (task is null)
		{
			return;
		}

		CertificateCaStatusRefreshTaskPayload payload;
		try
		{
			// A payload that cannot be read fails the task with the generic message, and the error
			// is logged.
			payload = CertificateCaStatusRefreshTaskPayload.Deserialize(task.PayloadJson);
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Certificate CA status refresh task {TaskId} has invalid payload.", taskId);
			await FailTaskAsync(db, task, OperationFailedMessage, ct).ConfigureAwait(false);
			return;
		}

		// The certificate may have been soft-deleted between enqueueing and execution.
		var certificateExists = await db.Certificates
			.AnyAsync(c => c.Id == payload.CertificateId && c.DeletedAt == null, ct)
			.ConfigureAwait(false);
		if (!certificateExists)
		{
			await FailTaskAsync(db, task, "Certificate was not found.", ct).ConfigureAwait(false);
			return;
		}

		try
		{
			var state = await _orchestrator.RefreshAsync(payload.CertificateId, ct).ConfigureAwait(false);
			// On success, the refreshed state is merged into the payload and stored with the
			// completed task.
			await CompleteTaskAsync(db, task, payload.WithResult(state).ToJson(), ct).ConfigureAwait(false);
		}
		catch (InvalidOperationException ex)
		{
			_logger.LogDebug(
				ex,
				"Certificate CA status refresh task {TaskId} failed for certificate {CertificateId}.",
				taskId,
				payload.CertificateId);
			await FailTaskAsync(
				db,
				task,
				ManagementApiErrors.SanitizeTaskError(ex.Message),
				ct).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			_logger.LogError(
				ex,
				"Certificate CA status refresh task {TaskId} failed for certificate {CertificateId}.",
				taskId,
				payload.CertificateId);
			await FailTaskAsync(db, task, OperationFailedMessage, ct).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// An open task is found by scanning refresh task payload JSON for this certificate id, not by
	/// a dedicated column.
	/// </summary>
	private static Task<bool> HasOpenRefreshTaskAsync(
		AlreLioDbContext db,
		Guid certificateId,
		CancellationToken ct) =>
		AlreLioOpenTaskLookup.HasOpenTaskByPayloadJsonAsync(
			db,
			RefreshTaskType,
			json => AlreLioOpenTaskLookup.PayloadJsonContainsGuid(json, certificateId),
			ct);

	private static async Task CompleteTaskAsync(
		AlreLioDbContext db,
		AlreLioTaskEntity task,
		string payloadJson,
		CancellationToken ct)
	{
		// Replaces the queued payload with the result-bearing one.
		task.PayloadJson = payloadJson;
		task.Status = AlreLioTaskStatus.Completed;
		task.CompletedAt = DateTime.UtcNow;
		task.ErrorMessage = null;
		await db.SaveChangesAsync(ct).ConfigureAwait(false);
	}

	private static async Task FailTaskAsync(
		AlreLioDbContext db,
		AlreLioTaskEntity task,
		string errorMessage,
		CancellationToken ct)
	{
		task.Status = AlreLioTaskStatus.Failed;
		task.CompletedAt = DateTime.UtcNow;
		// Sanitized here as well, so every failure path stores a sanitized message, even when the
		// caller already sanitized it.
		task.ErrorMessage = ManagementApiErrors.SanitizeTaskError(errorMessage);
		await db.SaveChangesAsync(ct).ConfigureAwait(false);
	}

	/// <summary>
	/// Blocking wrappers over the async methods, for callers that cannot await.
	/// </summary>
	public bool TryExecuteNextPendingRefreshTask(CancellationToken ct = default) =>
		SyncOverAsync.Run(() => TryExecuteNextPendingRefreshTaskAsync(ct));

	public void EnqueueDueScheduledRefreshes(int batchSize, CancellationToken ct = default) =>
		SyncOverAsync.Run(() => EnqueueDueScheduledRefreshesAsync(batchSize, ct));
}
