/*
 * Drives "atlas.mesh.path_trace" tasks, stored as rows in the shared task table, from Pending
 * through Running to Completed or Failed. Enqueueing checks that both agents have a public IPv4
 * address in their network inventory and rejects a pair that already has an open task in either
 * direction. Running a task is repeated polling. A pending row is claimed by a conditional status
 * update and given one step, and every Running row is stepped again on each advance pass. Each
 * step upserts the path trace, merges outbound and return entries into both agents' persisted
 * measurement plans, and advances RIPE observations. It then finalizes the task, or fails it once
 * the two-hour wait window has passed. Every operation opens and disposes its own DbContext from
 * the factory, so no context is shared between calls.
 */
using AlreLio.Data;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Queues, claims, and finalizes internal agent-to-agent traceroute tasks.
/// Each mesh task has two traceroute hops (source-origin and target-origin).
/// </summary>
public sealed class AtlasMeshPathTraceTaskService : IAtlasMeshPathTraceTaskService
{
    private static readonly TimeSpan StaleRunningThreshold = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Measured from StartedAt, or CreatedAt when StartedAt is null, and checked only while a step
    /// runs. A task that started 2h05m earlier and is still not finalized is failed on its next
    /// step, not at the two-hour mark.
    /// </summary>
    private static readonly TimeSpan TraceWaitWindow = TimeSpan.FromHours(2);

    /// <summary>
    /// Each public and private operation creates a short-lived context from this factory rather
    /// than holding one open across calls.
    /// </summary>
    private IDbContextFactory<AlreLioDbContext> _dbFactory;

    /// <summary>
    /// Reads and rewrites each agent's persisted plan when path-trace entries are merged in.
    /// </summary>
    private IAtlasMeasurementPlanner _planner;

    private IAtlasTracerouteStoreService _tracerouteStore;

    private IAtlasPopPairHopRipeCorrelationService _hopRipeCorrelation;

    private ILogger<AtlasMeshPathTraceTaskService> _log;

    /// <summary>Creates a new agent-to-agent traceroute task service.</summary>
    public AtlasMeshPathTraceTaskService(IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasMeasurementPlanner planner, IAtlasTracerouteStoreService tracerouteStore,
        IAtlasPopPairHopRipeCorrelationService hopRipeCorrelation,
        ILogger<AtlasMeshPathTraceTaskService> logger)
    {
        _dbFactory = dbFactory;
        _planner = planner;
        _tracerouteStore = tracerouteStore;
        _hopRipeCorrelation = hopRipeCorrelation;
        _log = logger;
    }

    /// <summary>
    /// Queues a bidirectional traceroute between two enrolled agents (both public addresses required).
    /// </summary>
    public async Task<StartAtlasMeshPathTraceResult> EnqueueBidirectionalTraceAsync(Guid fromAgentId,
        Guid toAgentId, string requestedBy, string trigger, Guid? fromPopId = null, Guid? toPopId = null,
        string? correlationId = null, CancellationToken cancellationToken = default)
    {
        // Validation happens before any database work, and Guid.Empty is treated as a missing id.
        if (fromAgentId == Guid.Empty)
        {
            throw new ArgumentException("fromAgentId is required.", nameof(fromAgentId));
        }

        if (toAgentId == Guid.Empty)
        {
            throw new ArgumentException("toAgentId is required.", nameof(toAgentId));
        }

        if (fromAgentId == toAgentId)
        {
            throw new ArgumentException("fromAgentId and toAgentId must differ.", nameof(toAgentId));
        }

        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        }

        if (string.IsNullOrWhiteSpace(trigger))
        {
            throw new ArgumentException("trigger is required.", nameof(trigger));
        }

        // The context is disposed in the finally block even when the inventory check or the
        // conflict check throws.
        var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Runs before the transaction opens and throws InvalidOperationException when either
            // agent lacks a public IPv4, so no task row is written for such a pair.
            await EnsureAgentsHavePublicInventoryAsync(db, fromAgentId, toAgentId, cancellationToken)
                .ConfigureAwait(false);

            // The open-task check and the insert share this transaction, and await using disposes
            // it without committing when anything between them throws.
            await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            // Pair matching ignores direction, so an open A→B task also blocks a new B→A request.
            if (await HasOpenPathTraceTaskForPairAsync(db, fromAgentId, toAgentId, cancellationToken)
                    .ConfigureAwait(false))
            {
                throw new AtlasMeshPathTraceTaskConflictException(
                    "A mesh path trace task is already queued or running for this agent pair.");
            }

            // The id is generated here so the result can return it without reading the row back.
            var taskId = Guid.NewGuid();
            var payload = new AtlasMeshPathTraceTaskPayload
            {
                IdSourceAgent = fromAgentId,
                IdTargetAgent = toAgentId,
                IdSourcePop = fromPopId,
                IdTargetPop = toPopId,
                Trigger = trigger
            };

            // RequestedBy is stored trimmed, while trigger goes into the payload as given.
            // ObservationRound and the result ids in the payload stay at their defaults until the
            // execution steps fill them.
            db.Tasks.Add(new AlreLioTaskEntity
            {
                Id = taskId,
                TaskType = "atlas.mesh.path_trace",
                Status = AlreLioTaskStatus.Pending,
                RequestedBy = requestedBy.Trim(),
                PayloadJson = payload.ToJson(),
                CreatedAt = DateTime.UtcNow,
                CorrelationId = correlationId
            });

            // Save comes before commit. Cancellation between the two leaves the insert rolled back
            // by the transaction's disposal.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

            // The result keeps the caller's source and target order, not any normalized order.
            return new StartAtlasMeshPathTraceResult(fromAgentId, toAgentId, taskId);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>Queues mesh traceroutes for enrolled agent pairs that do not already have one open.</summary>
    public async Task<int> EnqueueScheduledInterAgentTracesAsync(CancellationToken cancellationToken = default)
    {
        // This context only reads inventories and mesh profiles. Each pair is enqueued with its
        // own context and transaction, so pairs queued earlier stay committed if a later one
        // throws.
        var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var inventories = await db.AtlasAgentNetworkInventories.AsNoTracking()
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            // Maps each agent to one pop id, the first in its group when an agent has several mesh
            // profiles. Agents with no profile get a null pop through GetValueOrDefault below.
            var popByAgent = (await db.AtlasAgentMeshProfiles.AsNoTracking()
                    .Select(x => new { x.IdAgent, x.IdAtlasPop })
                    .ToListAsync(cancellationToken).ConfigureAwait(false))
                .GroupBy(x => x.IdAgent)
                .ToDictionary(g => g.Key, g => g.First().IdAtlasPop);
            var eligibleAgents = new List<(Guid AgentId, Guid? PopId, string? PublicIpv4)>();
            // Agents whose inventory yields no usable public IPv4 are left out of the pairing.
            foreach (var inventory in inventories)
            {
                var publicIpv4 = ResolvePublicIpv4(inventory);
                if (string.IsNullOrWhiteSpace(publicIpv4))
                {
                    continue;
                }

                eligibleAgents.Add((inventory.IdAgent, popByAgent.GetValueOrDefault(inventory.IdAgent), publicIpv4));
            }

            // With fewer than two eligible agents there is no pair to trace.
            if (eligibleAgents.Count < 2)
            {
                return 0;
            }

            var queued = 0;
            // Visits each unordered pair once, with the lower-indexed agent as source. For
            // example, 4 eligible agents give 4·3/2 = 6 enqueue attempts.
            for (var i = 0; i < eligibleAgents.Count; i++)
            {
                for (var j = i + 1; j < eligibleAgents.Count; j++)
                {
                    var fromAgent = eligibleAgents[i];
                    var toAgent = eligibleAgents[j];

                    // Only the conflict exception is swallowed, and such pairs are not counted.
                    // Any other exception ends the run and propagates.
                    try
                    {
                        await EnqueueBidirectionalTraceAsync(fromAgent.AgentId, toAgent.AgentId,
                            "atlas-scheduler", "scheduled", fromAgent.PopId, toAgent.PopId,
                            cancellationToken: cancellationToken).ConfigureAwait(false);
                        queued++;
                    }
                    catch (AtlasMeshPathTraceTaskConflictException)
                    {
                        // A task for this pair is already queued or running.
                    }
                }
            }

            // Counts only tasks newly inserted by this run, not pairs that were already open.
            return queued;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>Claims and executes at most one pending agent-to-agent traceroute task.</summary>
    public async Task<bool> TryExecuteNextPendingTaskAsync(CancellationToken cancellationToken = default)
    {
        var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Declared outside the try so the id is still usable after the lookup context is disposed.
        Guid pendingId;
        try
        {
            // Picks the oldest pending row by CreatedAt among those the due-time filter lets
            // through. Only the id is read, so nothing is tracked.
            pendingId = await db.Tasks.AsNoTracking()
                .Where(t => t.TaskType == "atlas.mesh.path_trace" &&
                            t.Status == AlreLioTaskStatus.Pending)
                .WhereDueForExecution(DateTime.UtcNow)
                .OrderBy(t => t.CreatedAt)
                .Select(t => t.Id)
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);

            // FirstOrDefaultAsync yields Guid.Empty for a Guid projection when no row matches.
            if (pendingId == Guid.Empty)
            {
                return false;
            }

            var startedAt = DateTime.UtcNow;
            // Another worker may claim the row between the select and the update. In that case
            // this returns false even if other pending rows remain.
            var claimed = await TryClaimPendingTaskAsync(db, pendingId, startedAt, cancellationToken)
                .ConfigureAwait(false);
            if (!claimed)
            {
                return false;
            }
        }
        finally
        {
            // The lookup context is disposed before execution, which opens a context of its own.
            await db.DisposeAsync();
        }

        // Runs one step only. A task that is not yet finalized stays Running and is picked up by
        // TryAdvanceRunningPathTraceTaskAsync.
        await ExecuteClaimedTaskAsync(pendingId, cancellationToken).ConfigureAwait(false);
        // True means a task was claimed and stepped, not that it completed.
        return true;
    }

    /// <summary>Polls running hops until traceroute hops, RIPE, and correlation are all complete.</summary>
    public async Task<bool> TryAdvanceRunningPathTraceTaskAsync(CancellationToken cancellationToken = default)
    {
        var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Takes a snapshot of Running ids, the earliest started first, with CreatedAt used
            // when StartedAt was never set.
            var ids = await db.Tasks.AsNoTracking()
                .Where(t => t.TaskType == "atlas.mesh.path_trace" &&
                            t.Status == AlreLioTaskStatus.Running)
                .OrderBy(t => t.StartedAt ?? t.CreatedAt)
                .Select(t => t.Id)
                .ToListAsync(cancellationToken).ConfigureAwait(false);

            // False only when no task is Running at the time of the query.
            if (ids.Count == 0)
            {
                return false;
            }

            // Tasks are stepped one at a time. A step turns its own non-cancellation exceptions
            // into a Failed status, so one failing task does not stop the others. Cancellation is
            // checked between tasks.
            foreach (var taskId in ids)
            {
                cancellationToken.ThrowIfCancellationRequested();
                await ExecuteClaimedTaskAsync(taskId, cancellationToken).ConfigureAwait(false);
            }

            return true;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>Whether any queued or running path-trace task involves the given agent.</summary>
    public async Task<bool> HasOpenPathTraceTaskForAgentAsync(Guid agentId,
        CancellationToken cancellationToken = default)
    {
        if (agentId == Guid.Empty)
        {
            throw new ArgumentException("agentId is required.", nameof(agentId));
        }

        var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Payloads are deserialized in memory, and unreadable ones are dropped, so such a task
            // never counts as open for the agent. The agent matches whether it is the source or
            // the target.
            var payloads = await ListOpenTaskPayloadsAsync(db, cancellationToken).ConfigureAwait(false);
            return payloads.Any(p => p.IdSourceAgent == agentId || p.IdTargetAgent == agentId);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>Advances traceroute tracking and finalizes the task once dependencies complete.</summary>
    private async Task ExecuteClaimedTaskAsync(Guid taskId, CancellationToken cancellationToken)
    {
        var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Loaded with tracking so the status and payload changes below are saved through this
            // context.
            var task = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, cancellationToken)
                .ConfigureAwait(false);
            // A row that no longer exists is skipped without error.
            if (task is null)
            {
                return;
            }

            // Any exception other than cancellation marks the task Failed with its message.
            // Cancellation propagates and leaves the row Running for a later pass.
            try
            {
                var payload = AtlasMeshPathTraceTaskPayload.Deserialize(task.PayloadJson);
                // Addresses are resolved again on every step, so an agent that has lost its public
                // IPv4 makes the step throw and the task fail.
                var (fromIp, toIp) = await ResolveAgentPublicIpv4PairAsync(db,
                    payload.IdSourceAgent, payload.IdTargetAgent, cancellationToken).ConfigureAwait(false);

                // Called on every step with the round stored in the payload, which is refreshed
                // from the response below.
                var pathResponse = await _tracerouteStore.UpsertPathTraceAsync(new AtlasPathTraceUpsertRequest
                {
                    SourceAgentId = payload.IdSourceAgent,
                    TargetAgentId = payload.IdTargetAgent,
                    SourcePopId = payload.IdSourcePop,
                    TargetPopId = payload.IdTargetPop,
                    ObservationRound = payload.ObservationRound,
                    DeferRipeCorrelation = false
                }, cancellationToken).ConfigureAwait(false);

                // Plans are merged only when the store returns ids for both directions.
                if (!string.IsNullOrWhiteSpace(pathResponse.FromPathTraceId) &&
                    !string.IsNullOrWhiteSpace(pathResponse.ToPathTraceId))
                {
                    await ApplyPathTracePlansAsync(pathResponse.AgentPlatformRoundId,
                        payload.IdSourceAgent, payload.IdTargetAgent, fromIp, toIp, cancellationToken)
                        .ConfigureAwait(false);
                }

                // The round from the response is written back to the payload. It is persisted
                // either by completion or by the save at the end of the step.
                payload.ObservationRound = pathResponse.ObservationRound;
                // Takes no pair or task argument, so it advances RIPE observations in general
                // rather than only for this task.
                await _hopRipeCorrelation.AdvanceRipeObservationsAsync(cancellationToken).ConfigureAwait(false);

                // A null result means the trace is not yet ready. A value queues the pair's hop
                // correlation and completes the task with the final trace and correlation ids
                // written into the payload.
                var finalized = await _tracerouteStore.FinalizePathTraceWhenReadyAsync(
                    payload.IdSourceAgent, payload.IdTargetAgent, cancellationToken).ConfigureAwait(false);
                if (finalized.HasValue)
                {
                    payload.PathTraceId = finalized.Value.PathTraceId;
                    payload.IdPopPairMtrCorrelation = finalized.Value.IdPopPairMtrCorrelation;
                    await _hopRipeCorrelation.EnqueueAfterPathTraceAsync(payload.IdSourceAgent, payload.IdTargetAgent,
                        finalized.Value.PathTraceId, finalized.Value.ReturnTraceId, task.RequestedBy, cancellationToken)
                        .ConfigureAwait(false);
                    // The final payload and the Completed status are written in a single save.
                    await CompleteTaskAsync(db, task, payload.ToJson(), cancellationToken).ConfigureAwait(false);
                    return;
                }

                // Runs after the finalize attempt, so a trace that becomes ready after the window
                // has passed still completes instead of failing.
                if (DateTime.UtcNow - (task.StartedAt ?? task.CreatedAt) > TraceWaitWindow)
                {
                    await FailTaskAsync(db, task,
                        "Agent-to-agent traceroute did not finish within the wait window.", cancellationToken)
                        .ConfigureAwait(false);
                    return;
                }

                // Not finalized and still within the window. The updated payload is saved and the
                // task stays Running.
                task.PayloadJson = payload.ToJson();
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Uses the same tracked entity, and the stored message goes through
                // SanitizeTaskError.
                await FailTaskAsync(db, task, ex.Message, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    private async Task ApplyPathTracePlansAsync(Guid pathRoundId, Guid fromAgentId, Guid toAgentId,
        string fromIp, string toIp, CancellationToken cancellationToken)
    {
        // Each agent's entry names the other agent as its peer. The source agent gets Outbound
        // toward the target's address, and the target gets Return from the source's address. Both
        // share the same round id.
        var fromEntry = AtlasMeasurementPlanner.BuildPathTraceEntry(toAgentId, toIp,
            AtlasPathDirectionKind.Outbound, pathRoundId);
        var toEntry = AtlasMeasurementPlanner.BuildPathTraceEntry(fromAgentId, fromIp,
            AtlasPathDirectionKind.Return, pathRoundId);

        // Each merge is its own read-and-persist. If the second one throws, the source agent's
        // plan stays updated.
        await MergePathTraceIntoAgentPlanAsync(fromAgentId, fromEntry, cancellationToken).ConfigureAwait(false);
        await MergePathTraceIntoAgentPlanAsync(toAgentId, toEntry, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps every plan entry except a path-trace entry with the same TestKey (ordinal comparison)
    /// and appends the new entry last. A missing plan starts from an empty list. For example,
    /// merging a new K into [other X, path-trace K] gives [other X, new K].
    /// </summary>
    private async Task MergePathTraceIntoAgentPlanAsync(Guid agentId,
        AtlasMeasurementPlanEntry pathEntry, CancellationToken cancellationToken)
    {
        var current = await _planner.GetPersistedPlanAsync(agentId, cancellationToken).ConfigureAwait(false);
        var entries = (current?.Entries ?? Array.Empty<AtlasMeasurementPlanEntry>())
            .Where(entry => !AtlasMeasurementPlanner.IsPathTraceEntry(entry) ||
                            !string.Equals(entry.TestKey, pathEntry.TestKey, StringComparison.Ordinal))
            .Append(pathEntry)
            .ToList();

        // The combined entry list goes through RecomputeHash before it is persisted as the agent's
        // plan.
        await _planner.PersistPlanAsync(agentId, AtlasMeasurementPlanner.RecomputeHash(entries),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Called only for validation. The resolved pair is discarded, and the check works by throwing
    /// when an address is missing.
    /// </summary>
    private static async Task EnsureAgentsHavePublicInventoryAsync(AlreLioDbContext db,
        Guid fromAgentId, Guid toAgentId, CancellationToken cancellationToken)
    {
        await ResolveAgentPublicIpv4PairAsync(db, fromAgentId, toAgentId, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<(string FromIp, string ToIp)> ResolveAgentPublicIpv4PairAsync(
        AlreLioDbContext db, Guid fromAgentId, Guid toAgentId, CancellationToken cancellationToken)
    {
        // One query loads the inventory rows of both agents.
        var inventories = await db.AtlasAgentNetworkInventories.AsNoTracking()
            .Where(x => x.IdAgent == fromAgentId || x.IdAgent == toAgentId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        // A missing inventory row resolves to null, and with several rows per agent the first one
        // returned is used.
        var fromIp = ResolvePublicIpv4(inventories.FirstOrDefault(x => x.IdAgent == fromAgentId));
        var toIp = ResolvePublicIpv4(inventories.FirstOrDefault(x => x.IdAgent == toAgentId));

        // Whitespace-only addresses count as missing, the same as null.
        if (string.IsNullOrWhiteSpace(fromIp) || string.IsNullOrWhiteSpace(toIp))
        {
            throw new InvalidOperationException(
                "Both agents need a recent network inventory with a public IPv4 address.");
        }

        return (fromIp, toIp);
    }

    /// <summary>
    /// The egress address is preferred and the primary address is used only when egress is null. A
    /// blank egress value is returned as it is, and callers treat it as missing.
    /// </summary>
    internal static string? ResolvePublicIpv4(AtlasAgentNetworkInventoryEntity? inventory) =>
        inventory?.PublicEgressIpv4 ?? inventory?.PrimaryPublicIpv4;

    private static async Task<bool> HasOpenPathTraceTaskForPairAsync(AlreLioDbContext db,
        Guid fromAgentId, Guid toAgentId, CancellationToken cancellationToken)
    {
        // The lookup receives the task type, a predicate and this type's deserializer. MatchesPair
        // makes the match ignore direction.
        var existingId = await AlreLioOpenTaskLookup.FindOpenTaskIdAsync(db,
            "atlas.mesh.path_trace",
            payload => MatchesPair(payload, fromAgentId, toAgentId),
            AtlasMeshPathTraceTaskPayload.Deserialize,
            cancellationToken).ConfigureAwait(false);
        return existingId.HasValue;
    }

    private static async Task<IReadOnlyList<AtlasMeshPathTraceTaskPayload>> ListOpenTaskPayloadsAsync(
        AlreLioDbContext db, CancellationToken cancellationToken)
    {
        // Only the payload column of the open tasks the lookup returns for this type is fetched.
        var raw = await AlreLioOpenTaskLookup.OpenTasks(db.Tasks.AsNoTracking(),
                "atlas.mesh.path_trace")
            .Select(t => t.PayloadJson)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var list = new List<AtlasMeshPathTraceTaskPayload>(raw.Count);
        foreach (var json in raw)
        {
            try
            {
                // The bare catch drops any payload that fails to deserialize, so one bad row
                // cannot fail the whole listing.
                list.Add(AtlasMeshPathTraceTaskPayload.Deserialize(json));
            }
            catch
            {
                // Skip malformed payloads.
            }
        }

        return list;
    }

    /// <summary>
    /// Symmetric: a payload with source B and target A matches a query for A and B.
    /// </summary>
    private static bool MatchesPair(AtlasMeshPathTraceTaskPayload payload, Guid fromAgentId, Guid toAgentId)
    {
        return (payload.IdSourceAgent == fromAgentId && payload.IdTargetAgent == toAgentId) ||
               (payload.IdSourceAgent == toAgentId && payload.IdTargetAgent == fromAgentId);
    }

    private static async Task<bool> TryClaimPendingTaskAsync(AlreLioDbContext db, Guid pendingId,
        DateTime startedAt, CancellationToken cancellationToken)
    {
        try
        {
            // The update only takes effect while the row is still Pending and due. A row already
            // claimed elsewhere affects zero rows, so the result is false. StartedAt is set here,
            // and any earlier error text is cleared.
            var updated = await db.Tasks.Where(t =>
                    t.Id == pendingId &&
                    t.Status == AlreLioTaskStatus.Pending &&
                    (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt))
                .ExecuteUpdateAsync(s => s
                        .SetProperty(t => t.Status, AlreLioTaskStatus.Running)
                        .SetProperty(t => t.StartedAt, startedAt)
                        .SetProperty(t => t.ErrorMessage, (string?)null),
                    cancellationToken).ConfigureAwait(false);
            return updated > 0;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            // Fallback for when the bulk update throws NotSupportedException or
            // InvalidOperationException. It loads the row with the same filter and saves the same
            // three changes through the change tracker.
            var row = await db.Tasks.FirstOrDefaultAsync(t =>
                    t.Id == pendingId &&
                    t.Status == AlreLioTaskStatus.Pending &&
                    (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt),
                cancellationToken).ConfigureAwait(false);
            if (row is null)
            {
                return false;
            }

            row.Status = AlreLioTaskStatus.Running;
            row.StartedAt = startedAt;
            row.ErrorMessage = null;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
    }

    private static async Task CompleteTaskAsync(AlreLioDbContext db, AlreLioTaskEntity task,
        string payloadJson, CancellationToken cancellationToken)
    {
        // The payload passed in replaces the stored one, along with the Completed status,
        // completion time and a cleared error.
        task.PayloadJson = payloadJson;
        task.Status = AlreLioTaskStatus.Completed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = null;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task FailTaskAsync(AlreLioDbContext db, AlreLioTaskEntity task,
        string? errorMessage, CancellationToken cancellationToken)
    {
        // Failed tasks also get CompletedAt, so that field marks the end of the task whatever its
        // outcome.
        task.Status = AlreLioTaskStatus.Failed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = ManagementApiErrors.SanitizeTaskError(errorMessage);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public bool TryExecuteNextPendingTask(CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => TryExecuteNextPendingTaskAsync(cancellationToken));

    /// <inheritdoc />
    public bool TryAdvanceRunningPathTraceTask(CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => TryAdvanceRunningPathTraceTaskAsync(cancellationToken));
}
