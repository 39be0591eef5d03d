/*
 * Resets the stored hop geolocation for every public hop on traceroute paths between two POPs,
 * either immediately through ResetHopGeoForPopPairAsync or later through a queued task.
 * EnqueueResetHopGeoForPopPairAsync stores a pending task, or returns an open task already stored
 * for the same POP pair. TryExecuteNextPendingTaskAsync claims the oldest due task, runs the reset
 * and writes the result counts back into the task payload. The reset resolves each POP's agents,
 * gathers hop IPs from recent trace runs, and in one save fails open triangulation tasks for those
 * hops, soft-deletes their paired RIPE measurements and clears unprotected RTT estimates; it then
 * deletes RTT samples and enqueues fresh triangulation. Each method opens its own short-lived
 * DbContext from the factory, so no context is shared between calls.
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

public sealed class AtlasPopPairHopGeoResetService : IAtlasPopPairHopGeoResetService
{
    private IDbContextFactory<AlreLioDbContext> dbFactory;
    private IAtlasTracerouteStoreService tracerouteStore;
    private IAtlasGeoTriangulationTaskService geoTriangulationTasks;
    private IAtlasTriangulationRttSampleStore triangulationRttSampleStore;
    private ILogger<AtlasPopPairHopGeoResetService> logger;

    /// <summary>
    /// Error text stored on triangulation tasks that a reset fails. It passes through the same
    /// sanitizer as other task errors.
    /// </summary>
    private const string TaskFailMessage = "Hop geo reset requested for POP pair path.";

    public AtlasPopPairHopGeoResetService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasGeoTriangulationTaskService geoTriangulationTasks,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        ILogger<AtlasPopPairHopGeoResetService> logger)
    {
        this.dbFactory = dbFactory;
        this.tracerouteStore = tracerouteStore;
        this.geoTriangulationTasks = geoTriangulationTasks;
        this.triangulationRttSampleStore = triangulationRttSampleStore;
        this.logger = logger;
    }

    /// <summary>
    /// Returns the id of a pending reset task. Deduplication matches only the ordered pair (from,
    /// to), so the reversed pair gets its own task. A repeat request with a different window or
    /// limit gets the existing task back unchanged.
    /// </summary>
    public async Task<Guid> EnqueueResetHopGeoForPopPairAsync(
        Guid fromPopId,
        Guid toPopId,
        TimeSpan? maxAge,
        int? traceRunLimit,
        string requestedBy,
        CancellationToken cancellationToken = default)
    {
        if (fromPopId == Guid.Empty)
        {
            throw new ArgumentException("fromPopId is required.", nameof(fromPopId));
        }

        if (toPopId == Guid.Empty)
        {
            throw new ArgumentException("toPopId is required.", nameof(toPopId));
        }

        if (String.IsNullOrWhiteSpace(requestedBy))
        {
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        }

        await using AlreLioDbContext db = await this.dbFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // Looks for an open task of this type whose deserialized payload has the same source and
        // target POP ids, and returns its id if one exists.
        Guid? existing = await AlreLioOpenTaskLookup.FindOpenTaskIdAsync<AtlasPopPairHopGeoResetTaskPayload>(
            db,
            "atlas.pop_pair.hop_geo_reset",
            payload => payload.IdFromPop == fromPopId && payload.IdToPop == toPopId,
            AtlasPopPairHopGeoResetTaskPayload.Deserialize,
            cancellationToken).ConfigureAwait(false);

        if (existing.HasValue)
        {
            return existing.Value;
        }

        // Max age is kept in whole hours, and the cast truncates: 90 minutes becomes 1 hour, and
        // 30 minutes becomes 0. On execution, 0 yields a zero-length window, not the 168-hour
        // default.
        AtlasPopPairHopGeoResetTaskPayload payload = new AtlasPopPairHopGeoResetTaskPayload
        {
            IdFromPop = fromPopId,
            IdToPop = toPopId,
            MaxAgeHours = maxAge.HasValue ? (int)maxAge.Value.TotalHours : null,
            TraceRunLimit = traceRunLimit,
        };

        var taskId = Guid.NewGuid();
        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = taskId,
            TaskType = "atlas.pop_pair.hop_geo_reset",
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = requestedBy,
            PayloadJson = payload.ToJson(),
            CreatedAt = DateTime.UtcNow,
        });

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return taskId;
    }

    /// <summary>
    /// Returns false when no reset task is due. Returns true once a task has been claimed and run,
    /// whether it completed or failed.
    /// </summary>
    public async Task<bool> TryExecuteNextPendingTaskAsync(CancellationToken cancellationToken = default)
    {
        await using AlreLioDbContext db = await this.dbFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        DateTime utcNow = DateTime.UtcNow;
        AlreLioTaskEntity? task = await db.Tasks
            .Where(x => x.TaskType == "atlas.pop_pair.hop_geo_reset"
                && x.Status == AlreLioTaskStatus.Pending)
            .WhereDueForExecution(utcNow)
            .OrderBy(x => x.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (task is null)
        {
            return false;
        }

        // A task scheduled for a later time stays pending, and the call reports that there was no
        // work.
        if (task.ExecuteAfterUtc.HasValue && task.ExecuteAfterUtc.Value > utcNow)
        {
            return false;
        }

        // Status is set to Running and saved before the reset starts, so later calls, which select
        // only Pending tasks, will not pick the same task again.
        task.Status = AlreLioTaskStatus.Running;
        task.StartedAt = utcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        AtlasPopPairHopGeoResetTaskPayload payload = AtlasPopPairHopGeoResetTaskPayload.Deserialize(task.PayloadJson);
        try
        {
            // Converts the stored whole hours back to a TimeSpan. A null value is passed on as
            // null, and the reset then applies its 168-hour default.
            TimeSpan? maxAge = payload.MaxAgeHours.HasValue
                ? TimeSpan.FromHours(payload.MaxAgeHours.Value)
                : null;
            AtlasPopPairHopGeoResetResponse result = await this
                .ResetHopGeoForPopPairAsync(payload.IdFromPop, payload.IdToPop, maxAge, payload.TraceRunLimit, cancellationToken)
                .ConfigureAwait(false);

            // The result counts are copied into the payload, so the stored task records what the
            // run did.
            payload.TraceRunCount = result.TraceRunCount;
            payload.DistinctHopCount = result.DistinctHopCount;
            payload.HopsReset = result.HopsReset;
            payload.HopsSkippedProtected = result.HopsSkippedProtected;
            payload.OpenTasksFailed = result.OpenTasksFailed;
            payload.RipeMeasurementsSoftDeleted = result.RipeMeasurementsSoftDeleted;
            payload.RipeGeoTasksEnqueued = result.RipeGeoTasksEnqueued;

            task.Status = AlreLioTaskStatus.Completed;
            task.CompletedAt = DateTime.UtcNow;
            task.PayloadJson = payload.ToJson();
            task.ErrorMessage = null;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            this.logger.LogWarning(
                "POP pair hop geo reset task {TaskId} failed for POPs {FromPopId} and {ToPopId}: {Reason}.",
                task.Id,
                payload.IdFromPop,
                payload.IdToPop,
                ex.Message);

            task.Status = AlreLioTaskStatus.Failed;
            task.CompletedAt = DateTime.UtcNow;
            // The log entry above keeps the raw exception message. Only the sanitized message is
            // stored on the task.
            task.ErrorMessage = ManagementApiErrors.SanitizeTaskError(ex.Message);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// Runs the reset directly, with no task row. It throws InvalidOperationException when a POP is
    /// missing, a POP has no agents, no trace runs fall in the window, or the runs stored no public
    /// hop addresses.
    /// </summary>
    public async Task<AtlasPopPairHopGeoResetResponse> ResetHopGeoForPopPairAsync(
        Guid fromPopId,
        Guid toPopId,
        TimeSpan? maxAge,
        int? traceRunLimit,
        CancellationToken cancellationToken = default)
    {
        if (fromPopId == Guid.Empty)
        {
            throw new ArgumentException("fromPopId is required.", nameof(fromPopId));
        }

        if (toPopId == Guid.Empty)
        {
            throw new ArgumentException("toPopId is required.", nameof(toPopId));
        }

        PopPairAgents agents = await this.ResolvePopAgentsAsync(fromPopId, toPopId, cancellationToken)
            .ConfigureAwait(false);

        // When no value is given, the window is 168 hours (seven days) and at most 200 trace runs
        // are used.
        TimeSpan effectiveMaxAge = maxAge ?? TimeSpan.FromHours(168);
        Int32 limit = traceRunLimit ?? 200;

        // The canonical direction is computed for both legs, so the store can match runs traced
        // from either POP toward the other.
        AtlasPathDirectionKind direction = AtlasPathTraceCanonicalDirection.ForLeg(fromPopId, toPopId);
        AtlasPathDirectionKind reverse = AtlasPathTraceCanonicalDirection.ForLeg(toPopId, fromPopId);

        IReadOnlyList<AtlasPathBetweenPopsTraceRunListItemResponse> traceRuns = await tracerouteStore
            .ListTraceRunsAmongAgentsAsync(
                agents.FromAgentIds,
                agents.ToAgentIds,
                direction,
                reverse,
                effectiveMaxAge,
                limit,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        if (traceRuns.Count == 0)
        {
            throw new InvalidOperationException(
                "No traceroute runs were found for this POP pair in the selected time window. Run a path trace first or widen the time window.");
        }

        // Each run supplies its outbound and return trace ids; null or empty ids are dropped and
        // duplicates removed. For example, runs (A, B) and (A, null) give [A, B].
        IReadOnlyList<Guid> traceIds = traceRuns
            .SelectMany(r => new[] { r.OutboundTraceId, r.ReturnTraceId })
            .Where(id => id.HasValue && id.Value != Guid.Empty)
            .Select(id => id!.Value)
            .Distinct()
            .ToList();

        IReadOnlyList<String> hopIps = await tracerouteStore
            .ListDistinctPublicHopIpsForTraceIdsAsync(traceIds, cancellationToken)
            .ConfigureAwait(false);

        if (hopIps.Count == 0)
        {
            throw new InvalidOperationException(
                "Traceroute runs exist for this POP pair but no routable hop addresses were stored.");
        }

        DateTime utcNow = DateTime.UtcNow;
        Int32 hopsReset;
        Int32 hopsSkippedProtected;
        Int32 openTasksFailed;
        Int32 measurementsSoftDeleted;

        // This context lives in its own block, so it is saved and disposed before the RTT sample
        // store and the task service are called.
        await using (AlreLioDbContext db = await this.dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            // Open triangulation tasks for these hops are failed in the same context, so they are
            // committed together with the measurement and hop changes by the single save below.
            openTasksFailed = await FailOpenRipeGeoTasksForHopIpsAsync(db, hopIps, utcNow, cancellationToken)
                .ConfigureAwait(false);

            // Only HopGeoPaired measurements that are not already soft-deleted are affected. All
            // of them receive the same utcNow timestamp.
            List<AtlasRipeMeasurementEntity> measurements = await db.AtlasRipeMeasurements
                .Where(x => hopIps.Contains(x.TargetIpv4)
                    && x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoPaired
                    && x.DeletedAt == null)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            foreach (AtlasRipeMeasurementEntity measurement in measurements)
            {
                measurement.DeletedAt = utcNow;
            }

            measurementsSoftDeleted = measurements.Count;

            List<AtlasTracerouteHopGeoEntity> hopRows = await db.AtlasTracerouteHopGeos
                .Where(x => hopIps.Contains(x.HopIp))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            hopsReset = 0;
            hopsSkippedProtected = 0;

            // Rows marked as protected by the reset rules are only counted and left unchanged.
            // Every other row has its RTT estimate cleared.
            foreach (AtlasTracerouteHopGeoEntity hop in hopRows)
            {
                if (AtlasTracerouteHopGeoResetRules.IsProtectedFromForcedReset(hop))
                {
                    hopsSkippedProtected++;
                    continue;
                }

                AtlasTracerouteHopGeoResetRules.ClearRttEstimate(hop, utcNow);
                hopsReset++;
            }

            // One SaveChanges commits all three kinds of change. It is skipped when nothing
            // changed.
            if (openTasksFailed > 0 || hopsReset > 0 || measurementsSoftDeleted > 0)
            {
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        // Runs after the commit and covers every collected hop IP, including hops whose rows were
        // protected or did not exist.
        await this.triangulationRttSampleStore.DeleteForHopIpsAsync(hopIps, cancellationToken).ConfigureAwait(false);

        // Re-queues triangulation for all hop IPs. The representative agents of the source and
        // target POPs are used, and the number of tasks enqueued is reported back.
        Int32 ripeGeoEnqueued = await this.geoTriangulationTasks.EnqueueHopIpsAfterTracerouteAsync(
            hopIps,
            agents.FromRepresentativeAgentId,
            targetAgentId: agents.ToRepresentativeAgentId,
            tracerouteHops: null,
            cancellationToken).ConfigureAwait(false);

        return new AtlasPopPairHopGeoResetResponse
        {
            TraceRunCount = traceRuns.Count,
            DistinctHopCount = hopIps.Count,
            HopsReset = hopsReset,
            HopsSkippedProtected = hopsSkippedProtected,
            OpenTasksFailed = openTasksFailed,
            RipeMeasurementsSoftDeleted = measurementsSoftDeleted,
            RipeGeoTasksEnqueued = ripeGeoEnqueued,
        };
    }

    /// <summary>
    /// Confirms that both POPs exist and are not soft-deleted, then lists each POP's agents. A
    /// representative agent comes from the path-trace plan service, or else the first agent in
    /// ListPopAgentIdsAsync order.
    /// </summary>
    private async Task<PopPairAgents> ResolvePopAgentsAsync(
        Guid fromPopId,
        Guid toPopId,
        CancellationToken cancellationToken)
    {
        await using AlreLioDbContext db = await this.dbFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        Boolean fromExists = await db.AtlasPops.AsNoTracking()
            .AnyAsync(x => x.Id == fromPopId && x.DeletedAt == null, cancellationToken)
            .ConfigureAwait(false);
        if (!fromExists)
        {
            throw new InvalidOperationException("Source POP not found.");
        }

        Boolean toExists = await db.AtlasPops.AsNoTracking()
            .AnyAsync(x => x.Id == toPopId && x.DeletedAt == null, cancellationToken)
            .ConfigureAwait(false);
        if (!toExists)
        {
            throw new InvalidOperationException("Target POP not found.");
        }

        IReadOnlyList<Guid> fromAgentIds = await ListPopAgentIdsAsync(db, fromPopId, cancellationToken)
            .ConfigureAwait(false);
        IReadOnlyList<Guid> toAgentIds = await ListPopAgentIdsAsync(db, toPopId, cancellationToken)
            .ConfigureAwait(false);

        // The same message is used whether the source POP, the target POP or both have no agents.
        if (fromAgentIds.Count == 0 || toAgentIds.Count == 0)
        {
            throw new InvalidOperationException("This POP has no mesh agents.");
        }

        // If no representative can be resolved, the first ranked agent is used. The count check
        // above ensures that index 0 exists.
        Guid fromAgentId = await AtlasPopPathTracePlanService.TryResolveRepresentativeAgentIdAsync(
                db,
                fromPopId,
                cancellationToken)
            .ConfigureAwait(false)
            ?? fromAgentIds[0];

        Guid toAgentId = await AtlasPopPathTracePlanService.TryResolveRepresentativeAgentIdAsync(
                db,
                toPopId,
                cancellationToken)
            .ConfigureAwait(false)
            ?? toAgentIds[0];

        return new PopPairAgents(fromAgentIds, toAgentIds, fromAgentId, toAgentId);
    }

    /// <summary>
    /// Lists the agent id of each mesh profile linked to the POP, read without tracking.
    /// </summary>
    private static async Task<IReadOnlyList<Guid>> ListPopAgentIdsAsync(
        AlreLioDbContext db,
        Guid popId,
        CancellationToken cancellationToken)
    {
        List<AtlasAgentMeshProfileEntity> profiles = await db.AtlasAgentMeshProfiles
            .AsNoTracking()
            .Where(x => x.IdAtlasPop == popId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Ordering ranks PopSentinel, then SubnetSentinel, then every other role, with ties broken by creation
        // time, so the fallback pick in ResolvePopAgentsAsync is deterministic.
        return profiles
            .OrderBy(x => x.RoleKind == AtlasMeshRoleKind.PopSentinel ? 0 : x.RoleKind == AtlasMeshRoleKind.SubnetSentinel ? 1 : 2)
            .ThenBy(x => x.CreatedAtUtc)
            .Select(x => x.IdAgent)
            .ToList();
    }

    /// <summary>
    /// Marks pending or running triangulation tasks that target one of the hop IPs as failed and
    /// returns how many were marked. It does not save; the caller's SaveChanges persists the
    /// changes.
    /// </summary>
    private static async Task<Int32> FailOpenRipeGeoTasksForHopIpsAsync(
        AlreLioDbContext db,
        IReadOnlyList<String> hopIps,
        DateTime utcNow,
        CancellationToken cancellationToken)
    {
        // IPs are matched with ordinal, case-sensitive string comparison.
        HashSet<String> ipSet = hopIps.ToHashSet(StringComparer.Ordinal);

        // The target IP exists only inside the JSON payload, so every open triangulation task is
        // loaded and filtered in memory.
        List<AlreLioTaskEntity> openTasks = await db.Tasks
            .Where(t => t.TaskType == "atlas.geo.triangulate"
                && (t.Status == AlreLioTaskStatus.Pending || t.Status == AlreLioTaskStatus.Running))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        Int32 failed = 0;
        foreach (AlreLioTaskEntity task in openTasks)
        {
            try
            {
                AtlasGeoTriangulateTaskPayload payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
                // Tasks that do not target a hop, have no target address, or target an IP outside
                // this reset are skipped.
                if (!payload.IsHopTarget || payload.TargetIpv4 is null || !ipSet.Contains(payload.TargetIpv4))
                {
                    continue;
                }

                task.Status = AlreLioTaskStatus.Failed;
                task.CompletedAt = utcNow;
                task.ErrorMessage = ManagementApiErrors.SanitizeTaskError(TaskFailMessage);
                failed++;
            }
            catch (InvalidOperationException)
            {
                // Leave malformed payloads for operator inspection.
            }
        }

        return failed;
    }

    /// <summary>
    /// Synchronous wrapper that runs the async executor through SyncOverAsync and returns its
    /// result.
    /// </summary>
    public Boolean TryExecuteNextPendingTask(CancellationToken cancellationToken = default)
    {
        return SyncOverAsync.Run(() => this.TryExecuteNextPendingTaskAsync(cancellationToken));
    }

    /// <summary>
    /// Holds each POP's ranked agent ids and the representative agent chosen for each side.
    /// </summary>
    private sealed record PopPairAgents(
        IReadOnlyList<Guid> FromAgentIds,
        IReadOnlyList<Guid> ToAgentIds,
        Guid FromRepresentativeAgentId,
        Guid ToRepresentativeAgentId);
}
