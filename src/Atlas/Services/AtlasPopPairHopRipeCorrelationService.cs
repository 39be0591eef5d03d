/*
 * Queues the public hop IPs of a finished POP pair path trace for geo triangulation, one hop per
 * step, using a row in the shared Tasks table as the progress record. EnqueueAfterPathTraceAsync
 * gathers the distinct public hops of the outbound and return traces and inserts a pending task,
 * unless that agent pair already has an open one. TryExecuteNextPendingTaskAsync claims the oldest
 * due pending task and gives it its first step. TryAdvanceRunningCorrelationTasksAsync steps every
 * running task once. Each step hands one hop to the geo triangulation task service and writes the
 * advanced index back into the payload JSON; the task completes when the index reaches the hop
 * count.
 */
using AlreLio.Data;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Hands the public hops of a finished POP pair path, one per step, to the RIPE hop geo
/// triangulation queue, so they are placed against the triangulation landmarks.
/// </summary>
public sealed class AtlasPopPairHopRipeCorrelationService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    IAtlasTracerouteStoreService tracerouteStore,
    IAtlasGeoTriangulationTaskService geoTriangulationTasks,
    ILogger<AtlasPopPairHopRipeCorrelationService> logger) : IAtlasPopPairHopRipeCorrelationService
{
    /// <summary>
    /// Identifies these rows in the shared Tasks table; every query and the open-task lookup filter
    /// on it.
    /// </summary>
    internal const string TaskType = "atlas.pop_pair.hop_ripe_correlation";

    public async Task EnqueueAfterPathTraceAsync(
        Guid sourceAgentId,
        Guid targetAgentId,
        Guid outboundTraceId,
        Guid returnTraceId,
        string? requestedBy,
        CancellationToken cancellationToken = default)
    {
        // Only the agent ids are validated; the trace ids are passed to the store as given.
        if (sourceAgentId == Guid.Empty || targetAgentId == Guid.Empty)
        {
            throw new ArgumentException("Both agent ids are required.");
        }

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // One open correlation per agent pair; a later path trace waits for it to finish.
        if (await AlreLioOpenTaskLookup.HasOpenTaskAsync<AtlasPopPairHopRipeCorrelationTaskPayload>(
                db,
                TaskType,
                p => p.IdSourceAgent == sourceAgentId && p.IdTargetAgent == targetAgentId,
                AtlasPopPairHopRipeCorrelationTaskPayload.Deserialize,
                cancellationToken)
            .ConfigureAwait(false))
        {
            // The call returns quietly, and the hops of the newer traces are not added to the open
            // task.
            return;
        }

        // Both directions in one query; the store returns distinct IPs already filtered to public
        // routable IPv4, so a hop seen in both directions is queued once and private hops never
        // enter the task.
        var hopIps = await tracerouteStore.ListDistinctPublicHopIpsForTraceIdsAsync([outboundTraceId, returnTraceId], cancellationToken)
            .ConfigureAwait(false);
        // Without a public hop there is nothing to triangulate, so no task row is created.
        if (hopIps.Count == 0)
        {
            return;
        }

        // HopIps gets its own list; AdvanceTaskAsync walks it by PendingHopIndex, so its order is
        // the order in which hops are queued.
        var payload = new AtlasPopPairHopRipeCorrelationTaskPayload
        {
            IdSourceAgent = sourceAgentId,
            IdTargetAgent = targetAgentId,
            OutboundTraceId = outboundTraceId,
            ReturnTraceId = returnTraceId,
            HopIps = hopIps.ToList(),
        };
        // A blank or whitespace requester is recorded as "system", otherwise the trimmed value;
        // the row starts Pending, so only TryExecuteNextPendingTaskAsync can start it.
        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = Guid.NewGuid(),
            TaskType = TaskType,
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = string.IsNullOrWhiteSpace(requestedBy) ? "system" : requestedBy.Trim(),
            PayloadJson = payload.ToJson(),
            CreatedAt = DateTime.UtcNow,
        });
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Claims at most one task: the oldest by CreatedAt among pending rows that
    /// WhereDueForExecution lets through at this instant. It returns false when nothing is due, and
    /// true once a task is claimed, whatever its first step does.
    /// </summary>
    public async Task<bool> TryExecuteNextPendingTaskAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var utcNow = DateTime.UtcNow;
        var task = await db.Tasks
            .Where(x => x.TaskType == TaskType && x.Status == AlreLioTaskStatus.Pending)
            .WhereDueForExecution(utcNow)
            .OrderBy(x => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (task is null)
        {
            return false;
        }

        // Running is saved before the first step, so an exception outside the handled kinds leaves
        // the task Running, and TryAdvanceRunningCorrelationTasksAsync will step it again later.
        task.Status = AlreLioTaskStatus.Running;
        task.StartedAt = utcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The same context saves the step's outcome.
        await AdvanceTaskAsync(db, task, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Runs on the worker's own thread, so it waits for the asynchronous call.
    /// </summary>
    public bool TryExecuteNextPendingTask(CancellationToken cancellationToken = default) =>
        TryExecuteNextPendingTaskAsync(cancellationToken).GetAwaiter().GetResult();

    /// <summary>
    /// Steps each Running task of this type once, oldest start first (CreatedAt when StartedAt is
    /// missing), all in one context. It returns the number of tasks found, not the number that
    /// completed.
    /// </summary>
    public async Task<int> TryAdvanceRunningCorrelationTasksAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var running = await db.Tasks
            .Where(x => x.TaskType == TaskType && x.Status == AlreLioTaskStatus.Running)
            .OrderBy(x => x.StartedAt ?? x.CreatedAt)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var task in running)
        {
            // Checked between tasks; each finished step has already been saved by
            // AdvanceTaskAsync.
            cancellationToken.ThrowIfCancellationRequested();
            await AdvanceTaskAsync(db, task, cancellationToken).ConfigureAwait(false);
        }

        return running.Count;
    }

    /// <summary>
    /// Advances the running correlations, then starts the next queued one.
    /// </summary>
    public async Task AdvanceRipeObservationsAsync(CancellationToken cancellationToken = default)
    {
        await TryAdvanceRunningCorrelationTasksAsync(cancellationToken).ConfigureAwait(false);
        // Running tasks are advanced first, so a task claimed by this line gets exactly one step
        // in this call rather than two.
        await TryExecuteNextPendingTaskAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Queues the hop at PendingHopIndex and moves on; the task completes after the last hop.
    /// </summary>
    private async Task AdvanceTaskAsync(AlreLioDbContext db, AlreLioTaskEntity task, CancellationToken cancellationToken)
    {
        // Only InvalidOperationException and JSON errors fail the task; any other exception
        // propagates before the save, leaving the stored task unchanged.
        try
        {
            var payload = AtlasPopPairHopRipeCorrelationTaskPayload.Deserialize(task.PayloadJson);
            // An index already at or past the hop count skips queueing and falls through to
            // completion.
            if (payload.PendingHopIndex < payload.HopIps.Count)
            {
                // One hop per step spreads the triangulation requests over successive calls: a
                // task with 5 hops needs 5 steps, and the fifth raises the index to 5 and
                // completes it.
                var hopIp = payload.HopIps[payload.PendingHopIndex];
                await geoTriangulationTasks.EnqueueHopIpsAfterTracerouteAsync(
                        [hopIp],
                        payload.IdSourceAgent,
                        payload.IdTargetAgent,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                // Advanced only after the enqueue returns, so when an enqueue throws an unhandled
                // exception nothing is saved and the next step retries the same hop.
                payload.PendingHopIndex++;
                task.PayloadJson = payload.ToJson();
            }

            // Tested after the increment, so the step that queues the last hop also completes the
            // task.
            if (payload.PendingHopIndex >= payload.HopIps.Count)
            {
                task.Status = AlreLioTaskStatus.Completed;
                task.CompletedAt = DateTime.UtcNow;
                task.ErrorMessage = null;
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Text.Json.JsonException)
        {
            logger.LogWarning("POP pair hop RIPE correlation task {TaskId} failed: {Reason}.", task.Id, ex.Message);
            task.Status = AlreLioTaskStatus.Failed;
            task.CompletedAt = DateTime.UtcNow;
            // The stored error text goes through SanitizeTaskError; the raw message only reaches
            // the log.
            task.ErrorMessage = ManagementApiErrors.SanitizeTaskError(ex.Message);
        }

        // One save commits the advanced payload together with any completion or failure.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
