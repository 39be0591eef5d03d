/*
 * Manages cloud-host rows tied to agents and the provisioning task each host goes through, opening
 * a fresh database context from the injected factory for every call. Adding a host checks that the
 * agent is active and enrolled, saves the row, and then starts provisioning. Starting provisioning
 * queues a pending "cloud.host.provision" task and marks the host Provisioning. The agent then
 * claims that task with a playbook id or an error, and later reports the outcome, which moves host
 * and task together to Ready/Completed or Failed. A sweep method fails hosts left in Provisioning
 * longer than a given age.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Cloud;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Cloud;

public sealed partial class CloudHostMutationService(IDbContextFactory<AlreLioDbContext> dbFactory) : ICloudHostMutationService {
	public async Task<IReadOnlyList<CloudHostListItem>> ListAsync(CancellationToken ct = default) {
		await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		// Items are ordered by agent name; what an item contains is decided by the QueryItems
		// projection.
		return await QueryItems(db).OrderBy(x => x.AgentName).ToListAsync(ct).ConfigureAwait(false);
	}

	public async Task<CloudHostListItem> GetAsync(Guid id, CancellationToken ct = default) {
		if (id == Guid.Empty) {
			throw new ArgumentException("Host id is required.", nameof(id));
		}
		await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		// The host is reported as not found whenever the QueryItems projection yields no item for
		// this id.
		CloudHostListItem? item = await QueryItems(db).FirstOrDefaultAsync(x => x.Host.Id == id, ct).ConfigureAwait(false);
		return item is null ? throw new InvalidOperationException("Host was not found.") : item;
	}

	public async Task<CloudHostListItem> AddAsync(Guid idAgent, CancellationToken ct = default) {
		if (idAgent == Guid.Empty) {
			throw new ArgumentException("Agent id is required.", nameof(idAgent));
		}
		await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		// Eligibility is checked before the duplicate check, so an ineligible agent gets the
		// eligibility error even if it already has a host row.
		await EnsureAgentEligibleAsync(db, idAgent, ct).ConfigureAwait(false);
		// Rejects a second host row for an agent that already has one in CloudHosts.
		if (await db.CloudHosts.AnyAsync(h => h.IdAgent == idAgent, ct).ConfigureAwait(false)) {
			throw new InvalidOperationException("This agent is already enabled as a host.");
		}
		DateTime utcNow = DateTime.UtcNow;
		var entity = new CloudHostEntity {
			Id = Guid.NewGuid(),
			IdAgent = idAgent,
			Enabled = true,
			ProvisionStatus = CloudHostProvisionStatus.NotProvisioned,
			CreatedAtUtc = utcNow
		};
		db.CloudHosts.Add(entity);
		// The host is saved on its own before BeginProvisionAsync saves again. If the second step
		// fails, the row stays NotProvisioned and StartProvisionAsync can retry it.
		await db.SaveChangesAsync(ct).ConfigureAwait(false);
		await BeginProvisionAsync(db, entity, ct).ConfigureAwait(false);
		// The item is re-read through GetAsync, which uses a new context, so callers get the same
		// projected shape as ListAsync.
		return await GetAsync(entity.Id, ct).ConfigureAwait(false);
	}

	public async Task<CloudHostListItem> StartProvisionAsync(Guid id, CancellationToken ct = default) {
		if (id == Guid.Empty) {
			throw new ArgumentException("Host id is required.", nameof(id));
		}
		await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		CloudHostEntity? entity = await db.CloudHosts.FirstOrDefaultAsync(h => h.Id == id, ct).ConfigureAwait(false);
		if (entity is null) {
			throw new InvalidOperationException("Host was not found.");
		}
		// Only NotProvisioned or Failed hosts may start. A Failed host gets a new task id, and its
		// earlier task row is left as it was.
		if (entity.ProvisionStatus == CloudHostProvisionStatus.Provisioning) {
			throw new InvalidOperationException("Host provisioning is already in progress.");
		}
		if (entity.ProvisionStatus == CloudHostProvisionStatus.Ready) {
			throw new InvalidOperationException("Host is already provisioned.");
		}
		if (entity.ProvisionStatus is not (CloudHostProvisionStatus.NotProvisioned or CloudHostProvisionStatus.Failed)) {
			throw new InvalidOperationException("Host cannot start provisioning from the current status.");
		}
		await BeginProvisionAsync(db, entity, ct).ConfigureAwait(false);
		return await GetAsync(id, ct).ConfigureAwait(false);
	}

	public async Task DeleteAsync(Guid id, CancellationToken ct = default) {
		if (id == Guid.Empty) {
			throw new ArgumentException("Host id is required.", nameof(id));
		}
		await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		CloudHostEntity? entity = await db.CloudHosts.FirstOrDefaultAsync(h => h.Id == id, ct).ConfigureAwait(false);
		if (entity is null) {
			throw new InvalidOperationException("Host was not found.");
		}
		// This is a soft delete that only stamps DeletedAt. FindEnabledByAgentAsync and
		// ClaimProvisionAsync then skip the row because both require DeletedAt to be null.
		entity.DeletedAt = DateTime.UtcNow;
		await db.SaveChangesAsync(ct).ConfigureAwait(false);
	}

	public async Task<CloudHostEntity?> FindEnabledByAgentAsync(Guid idAgent, CancellationToken ct = default) {
		if (idAgent == Guid.Empty) {
			// An empty agent id returns null rather than throwing, unlike the other methods.
			return null;
		}
		await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		// The query does no tracking because the entity outlives the context, which is disposed on
		// return.
		return await db.CloudHosts.AsNoTracking()
			.FirstOrDefaultAsync(h => h.IdAgent == idAgent && h.Enabled && h.DeletedAt == null, ct)
			.ConfigureAwait(false);
	}

	/// <summary>
	/// Lets an agent take its own pending provisioning task. A non-blank failError, or a blank
	/// playbookId, fails both the host and the task and then throws, so the caller never gets a
	/// task to run. Only an enabled, not deleted host row for the agent is matched.
	/// </summary>
	public async Task<(CloudHostEntity Host, Guid TaskId)> ClaimProvisionAsync(Guid idAgent, string? playbookId, string? failError, CancellationToken ct = default) {
		if (idAgent == Guid.Empty) {
			throw new ArgumentException("Agent id is required.", nameof(idAgent));
		}
		await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		CloudHostEntity? entity = await db.CloudHosts.FirstOrDefaultAsync(h => h.IdAgent == idAgent && h.Enabled && h.DeletedAt == null, ct).ConfigureAwait(false) ?? throw new InvalidOperationException("Host was not found.");
		if (entity.ProvisionStatus != CloudHostProvisionStatus.Provisioning) {
			throw new InvalidOperationException("Host is not awaiting provisioning.");
		}
		// A host in Provisioning without a task id is an error here; no task is created to fill
		// the gap.
		if (entity.IdProvisioningAlreLioTask is not { } taskId) {
			throw new InvalidOperationException("Host has no provisioning task.");
		}
		AlreLioTaskEntity? task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
		// The task type check stops a host whose task id points at an unrelated task from claiming
		// it.
		if (task is null || task.TaskType != "cloud.host.provision") {
			throw new InvalidOperationException("Provisioning task was not found.");
		}
		// A failError of "  disk full " gives the message "disk full". A null failError with a
		// blank playbookId gives the unsupported-OS message. Both host and task are saved as
		// Failed before the exception is thrown.
		if (!string.IsNullOrWhiteSpace(failError) || string.IsNullOrWhiteSpace(playbookId)) {
			string message = string.IsNullOrWhiteSpace(failError) ? "Unsupported operating system for Cloud Host provisioning." : failError.Trim();
			entity.ProvisionStatus = CloudHostProvisionStatus.Failed;
			// The stored text is capped at 1024 characters, while the thrown exception keeps the
			// full message.
			entity.ProvisionError = Truncate(message, 1024);
			task.Status = Shared.Configuration.AlreLioTaskStatus.Failed;
			task.CompletedAt = DateTime.UtcNow;
			task.ErrorMessage = Truncate(message, 1024);
			await db.SaveChangesAsync(ct).ConfigureAwait(false);
			throw new InvalidOperationException(message);
		}
		entity.ProvisionPlaybookId = playbookId.Trim();
		entity.ProvisionError = null;
		// Only a Pending task moves to Running. A repeated claim on a Running task keeps its
		// status, and ??= keeps any existing StartedAt.
		if (task.Status == Shared.Configuration.AlreLioTaskStatus.Pending) {
			task.Status = Shared.Configuration.AlreLioTaskStatus.Running;
			task.StartedAt ??= DateTime.UtcNow;
		}
		// The payload is rewritten to add the trimmed playbook id to the host and agent ids that
		// BeginProvisionAsync stored.
		task.PayloadJson = JsonSerializer.Serialize(new {
			idHost = entity.Id,
			idAgent = entity.IdAgent,
			playbookId = entity.ProvisionPlaybookId
		});
		await db.SaveChangesAsync(ct).ConfigureAwait(false);
		return (entity, taskId);
	}

	public async Task ReportProvisionAsync(Guid idAgent, Guid idHost, Guid idTask, bool completed, string? error, CancellationToken ct = default) {
		if (idAgent == Guid.Empty) {
			throw new ArgumentException("Agent id is required.", nameof(idAgent));
		}
		if (idHost == Guid.Empty) {
			throw new ArgumentException("Host id is required.", nameof(idHost));
		}
		if (idTask == Guid.Empty) {
			throw new ArgumentException("Task id is required.", nameof(idTask));
		}
		await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		// The host must belong to the reporting agent. Unlike the claim, there is no Enabled,
		// DeletedAt or status check, so a matching report is applied whatever the host's current
		// status.
		CloudHostEntity? entity = await db.CloudHosts.FirstOrDefaultAsync(h => h.Id == idHost && h.IdAgent == idAgent, ct).ConfigureAwait(false);
		if (entity is null) {
			throw new InvalidOperationException("Host was not found.");
		}
		// The task id must be the host's current task, so a report for an earlier task is rejected
		// after a restart.
		if (entity.IdProvisioningAlreLioTask != idTask) {
			throw new InvalidOperationException("Provisioning task does not match this host.");
		}
		AlreLioTaskEntity? task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == idTask, ct).ConfigureAwait(false);
		if (task is null) {
			throw new InvalidOperationException("Provisioning task was not found.");
		}
		DateTime utcNow = DateTime.UtcNow;
		if (completed) {
			entity.ProvisionStatus = CloudHostProvisionStatus.Ready;
			entity.ProvisionedAtUtc = utcNow;
			entity.ProvisionError = null;
			task.Status = Shared.Configuration.AlreLioTaskStatus.Completed;
			task.CompletedAt = utcNow;
			task.ErrorMessage = null;
		} else {
			// A blank or null error falls back to a fixed message; otherwise the trimmed text is
			// stored, capped at 1024 characters.
			string message = string.IsNullOrWhiteSpace(error) ? "Cloud Host provisioning failed." : error.Trim();
			entity.ProvisionStatus = CloudHostProvisionStatus.Failed;
			entity.ProvisionError = Truncate(message, 1024);
			task.Status = Shared.Configuration.AlreLioTaskStatus.Failed;
			task.CompletedAt = utcNow;
			task.ErrorMessage = Truncate(message, 1024);
		}
		await db.SaveChangesAsync(ct).ConfigureAwait(false);
	}

	public async Task FailStaleProvisionsAsync(TimeSpan maxAge, CancellationToken ct = default) {
		if (maxAge <= TimeSpan.Zero) {
			throw new ArgumentOutOfRangeException(nameof(maxAge));
		}
		// For example, a maxAge of 30 minutes at 12:00 gives a cutoff of 11:30.
		DateTime cutoff = DateTime.UtcNow - maxAge;
		await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
		// Provisioning hosts without a task id are not selected and stay untouched.
		List<CloudHostEntity> pending = await db.CloudHosts
			.Where(h => h.ProvisionStatus == CloudHostProvisionStatus.Provisioning && h.IdProvisioningAlreLioTask != null)
			.ToListAsync(ct)
			.ConfigureAwait(false);
		var changed = false;
		foreach (CloudHostEntity host in pending) {
			Guid taskId = host.IdProvisioningAlreLioTask!.Value;
			// Each pending host costs one task lookup.
			AlreLioTaskEntity? task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
			// The age is measured from task StartedAt, then task CreatedAt, then host CreatedAtUtc
			// when the task is missing. A task started at 11:45 is skipped against an 11:30
			// cutoff; one started at 11:20 is failed.
			DateTime referenced = task?.StartedAt ?? task?.CreatedAt ?? host.CreatedAtUtc;
			if (referenced > cutoff) {
				continue;
			}
			host.ProvisionStatus = CloudHostProvisionStatus.Failed;
			host.ProvisionError = "Cloud Host provisioning timed out waiting for the Agent.";
			// A task that is already Completed or Failed keeps its status; only the host is marked
			// Failed.
			if (task is not null && task.Status is Shared.Configuration.AlreLioTaskStatus.Pending or Shared.Configuration.AlreLioTaskStatus.Running) {
				task.Status = Shared.Configuration.AlreLioTaskStatus.Failed;
				task.CompletedAt = DateTime.UtcNow;
				task.ErrorMessage = "Cloud Host provisioning timed out waiting for the Agent.";
			}
			changed = true;
		}
		// All changes go out in a single save, and nothing is saved when no host timed out.
		if (changed) {
			await db.SaveChangesAsync(ct).ConfigureAwait(false);
		}
	}

	private static async Task BeginProvisionAsync(AlreLioDbContext db, CloudHostEntity entity, CancellationToken ct) {
		DateTime utcNow = DateTime.UtcNow;
		Guid taskId = Guid.NewGuid();
		// The initial payload holds only the ids; ClaimProvisionAsync later adds the playbook id.
		string payload = JsonSerializer.Serialize(new { idHost = entity.Id, idAgent = entity.IdAgent });
		db.Tasks.Add(new AlreLioTaskEntity {
			Id = taskId,
			TaskType = "cloud.host.provision",
			Status = Shared.Configuration.AlreLioTaskStatus.Pending,
			RequestedBy = "system",
			PayloadJson = payload,
			CreatedAt = utcNow,
			CorrelationId = entity.Id.ToString("D")
		});
		// Clears the results of any earlier attempt, so a retried Failed host does not carry an
		// old error, playbook or provisioning time.
		entity.ProvisionStatus = CloudHostProvisionStatus.Provisioning;
		entity.IdProvisioningAlreLioTask = taskId;
		entity.ProvisionError = null;
		entity.ProvisionPlaybookId = null;
		entity.ProvisionedAtUtc = null;
		// The new task and the host changes are saved in one SaveChanges call.
		await db.SaveChangesAsync(ct).ConfigureAwait(false);
	}

	private static async Task<Shared.Persistence.Catalogue.AgentEntity> EnsureAgentEligibleAsync(AlreLioDbContext db, Guid idAgent, CancellationToken ct) {
		Shared.Persistence.Catalogue.AgentEntity? agent = await db.Agents.AsNoTracking()
			.FirstOrDefaultAsync(a => a.Id == idAgent && a.DeletedAt == null, ct)
			.ConfigureAwait(false);
		if (agent is null) {
			throw new InvalidOperationException("Agent was not found.");
		}
		// Agents that exist but have any status other than Active are rejected.
		if (agent.Status != Shared.Persistence.Catalogue.AgentAccessStatus.Active) {
			throw new InvalidOperationException("Only active agents can be enabled as hosts.");
		}
		// A credential counts only if it is not revoked, superseded or deleted and its NotAfterUtc
		// is later than now.
		DateTime utcNow = DateTime.UtcNow;
		var hasCredential = await db.AgentCredentials.AsNoTracking()
			.AnyAsync(
				cr => cr.IdAgent == idAgent
					&& cr.RevokedAtUtc == null
					&& cr.SupersededAtUtc == null
					&& cr.DeletedAt == null
					&& cr.NotAfterUtc > utcNow,
				ct)
			.ConfigureAwait(false);
		return !hasCredential
			? throw new InvalidOperationException("The agent must be enrolled before it can be enabled as a host.")
			: agent;
	}

	/// <summary>
	/// Returns strings of up to maxLen characters unchanged and otherwise keeps the first maxLen
	/// characters.
	/// </summary>
	private static string Truncate(string value, int maxLen) {
		return value.Length <= maxLen ? value : value[..maxLen];
	}
}
