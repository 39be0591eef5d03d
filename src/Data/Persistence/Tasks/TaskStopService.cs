/*
 * Stops a task on an operator's request. It first signals cancellation to any in-process run, then
 * loads the task row from a fresh context and checks its status. A stoppable task is marked Failed
 * with a fixed message and completion time and saved, and only then are a log line appended and
 * the status published. For agent.install tasks, the agent's setup is also marked as failed.
 */
using AlreLio.Data.Persistence.Agent;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace AlreLio.Data.Persistence.Tasks;

internal sealed class TaskStopService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    IAlreLioTaskRunCancellation runCancellation,
    AlreLioTaskLogWriter log,
    AlreLioTaskLogHub logHub,
    IAgentMutationService agentMutation)
    : ITaskStopService
{
    /// <summary>
    /// The text also serves as the marker for an already-stopped task, so changing it stops earlier
    /// stopped rows from being recognised on a repeat request.
    /// </summary>
    public const string StoppedErrorMessage = "The task was stopped.";

    private const string StoppedLogLine = "Stopped by operator.";

    public async Task<AlreLioTaskEntity> StopAsync(Guid taskId, CancellationToken ct = default)
    {
        // Cancellation is requested before the row is looked up, so it is signalled even when the
        // method later throws because the task is missing or already finished.
        runCancellation.RequestCancel(taskId);

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false)
                   ?? throw new KeyNotFoundException($"Task '{taskId:D}' was not found.");

        // Stopping a task that is already stopped (stored as Failed with the stop message) returns
        // it unchanged, so repeated requests do not write a second log line or publish another status.
        if (task.Status == AlreLioTaskStatus.Failed && task.ErrorMessage == StoppedErrorMessage)
        {
            return task;
        }

        // Reaching this point means the task failed for some other reason, which is reported as
        // already finished.
        if (task.Status is AlreLioTaskStatus.Completed or AlreLioTaskStatus.Failed)
        {
            throw new InvalidOperationException("This task has already finished.");
        }

        // Only Pending, Running and Draft (awaiting review) can be stopped. Any other status is
        // rejected without touching the row.
        if (task.Status is not (AlreLioTaskStatus.Pending or AlreLioTaskStatus.Running or AlreLioTaskStatus.Draft))
        {
            throw new InvalidOperationException("This task cannot be stopped.");
        }

        task.Status = AlreLioTaskStatus.Failed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = StoppedErrorMessage;
        // The save comes before logging and publishing, so a failed save leaves no log line and no
        // status broadcast.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        await log.AppendAsync(taskId, "info", StoppedLogLine, ct).ConfigureAwait(false);
        logHub.PublishStatus(taskId, AlreLioTaskStatusJsonConverter.ToStorageValue(AlreLioTaskStatus.Failed),
            StoppedErrorMessage);

        if (task.TaskType == "agent.install")
        {
            await TryMarkAgentSetupFailedAsync(task.PayloadJson, ct).ConfigureAwait(false);
        }

        return task;
    }

    /// <summary>
    /// Does nothing when the payload is blank, has no "agentId" property or the value is not a
    /// GUID. Malformed JSON is also ignored, so a bad payload never fails the stop itself.
    /// </summary>
    private async Task TryMarkAgentSetupFailedAsync(string? payloadJson, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return;
        }

        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            if (!doc.RootElement.TryGetProperty("agentId", out var idEl))
            {
                return;
            }

            if (!idEl.TryGetGuid(out var agentId))
            {
                return;
            }

            await agentMutation.MarkSetupFailedAsync(agentId, ct).ConfigureAwait(false);
        }
        catch (JsonException)
        {
        }
    }
}
