/*
 * Recovers and drives traceroute-hop geolocation work and picks up PoP triangulation tasks.
 * Hop-side methods dismiss open hop tasks and paired RIPE measurements once the hop's geo write
 * target already holds a finished estimate. Others fail a stale open hop task, enqueue a "sanity"
 * task for a hop whose refinement is in progress, and re-run Running hop tasks that no in-process
 * run is tracking. Hop rows are resolved through AtlasHopDeviceGeoRules, and estimate checks are
 * made against the resolved write target rather than the raw hop row. Most methods open their own
 * DbContext from the factory and dispose it in a finally block.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Persistence;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AlreLio.Shared.Persistence.Catalogue;
using System.Collections.Concurrent;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasGeoTriangulationTaskService : IAtlasGeoTriangulationTaskService
{
    /// <summary>
    /// Releases open hop-geo tasks whose target IP already has a registered complete coordinate estimate.
    /// </summary>
    public async Task<int> DismissHopGeoWorkForRegisteredCompleteEstimatesAsync(
        CancellationToken cancellationToken = default)
    {
        // With RIPE unconfigured the method returns 0 before any database access.
        if (!_atlasConfig.IsRipeConfigured)
        {
            return 0;
        }

        // The context is owned by this method; all status edits in both loops are tracked here and
        // persisted together.
        var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            var dismissed = 0;
            var utcNow = DateTime.UtcNow;
            // The query is tracked so the status changes made in the loop are saved by the single
            // SaveChanges below. The JSON substring filter runs in SQL as a cheap prefilter for
            // hop payloads. Oldest tasks come first, capped at 500, so a larger backlog is drained
            // over repeated calls.
            var openTasks = await db.Tasks
                .Where(t => t.TaskType == AlreLioTaskTypes.AtlasGeoTriangulate
                    && (t.Status == AlreLioTaskStatus.Pending || t.Status == AlreLioTaskStatus.Running)
                    && t.PayloadJson.Contains("\"TargetKind\":\"traceroute_hop\""))
                .OrderBy(t => t.CreatedAt)
                .Take(500)
                .ToListAsync(cancellationToken);

            foreach (var task in openTasks)
            {
                AtlasGeoTriangulateTaskPayload payload;
                try
                {
                    // Payloads that fail to deserialize are skipped and their tasks stay open.
                    payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
                }
                catch
                {
                    continue;
                }

                // The substring prefilter is not trusted alone: the parsed payload must confirm a
                // hop target and carry an IP.
                if (!payload.IsHopTarget || string.IsNullOrWhiteSpace(payload.TargetIpv4))
                {
                    continue;
                }

                var hopGeo = await ResolveHopGeoRowAsync(
                    db,
                    payload.TargetIpv4.Trim(),
                    payload.IdAtlasTracerouteHopGeo,
                    cancellationToken);
                if (hopGeo is null)
                {
                    continue;
                }

                // The estimate check uses the resolved write target, which may be a different row
                // from the hop geo row itself.
                var writeTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hopGeo, cancellationToken).ConfigureAwait(false);
                if (!AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(writeTarget))
                {
                    continue;
                }

                // Dismissed tasks are marked Completed, not Failed, and any earlier error text is
                // cleared.
                task.Status = AlreLioTaskStatus.Completed;
                task.CompletedAt = utcNow;
                task.ErrorMessage = null;
                dismissed++;
            }

            // This is the second pass, over paired RIPE measurements still Queued or Polling. It
            // uses the same oldest-first order and 500-row cap as the task pass.
            var openRipeMeasurements = await db.AtlasRipeMeasurements
                .Where(x => x.DeletedAt == null
                    && x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoPaired
                    && (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued
                        || x.StatusKind == AtlasRipeMeasurementStatusKind.Polling))
                .OrderBy(x => x.CreatedAtUtc)
                .Take(500)
                .ToListAsync(cancellationToken);

            foreach (var measurement in openRipeMeasurements)
            {
                var hopGeo = await ResolveHopGeoRowAsync(
                    db,
                    measurement.TargetIpv4,
                    measurement.IdAtlasTracerouteHopGeo,
                    cancellationToken);
                if (hopGeo is null)
                {
                    continue;
                }

                var writeTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hopGeo, cancellationToken).ConfigureAwait(false);
                // The measurement is dropped when the write target has a registered complete
                // estimate. Otherwise it is dropped when an applied estimate is backed by a
                // completed paired measurement. The second check costs a query and runs only if
                // the first is false.
                bool dropRipeMeasurement =
                    AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(writeTarget) ||
                    await HopHasDismissableRipeCoordinateEstimateAsync(db, writeTarget, cancellationToken).ConfigureAwait(false);
                if (!dropRipeMeasurement)
                {
                    continue;
                }

                measurement.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
                measurement.CompletedAtUtc = utcNow;
                dismissed++;
            }

            // One save covers both passes and is skipped when nothing changed. The returned count
            // adds dismissed tasks and dismissed measurements together.
            if (dismissed > 0)
            {
                await db.SaveChangesAsync(cancellationToken);
            }

            return dismissed;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns true only if the write target has an applied coordinate estimate and the database
    /// holds a non-deleted, Completed HopGeoPaired measurement with CompletedAtUtc set for the
    /// target's HopIp. The query is no-tracking and reads stored state, so measurements marked
    /// Completed earlier in the caller's unsaved loop do not count.
    /// </summary>
    private static async Task<bool> HopHasDismissableRipeCoordinateEstimateAsync(
        AlreLioDbContext db,
        AtlasTracerouteHopGeoEntity writeTarget,
        CancellationToken cancellationToken)
    {
        if (!AtlasHopDeviceGeoRules.HasAppliedCoordinateEstimate(writeTarget))
        {
            return false;
        }

        return await db.AtlasRipeMeasurements.AsNoTracking()
            .AnyAsync(
                x => x.DeletedAt == null
                     && x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoPaired
                     && x.TargetIpv4 == writeTarget.HopIp
                     && x.StatusKind == AtlasRipeMeasurementStatusKind.Completed
                     && x.CompletedAtUtc != null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// This is a pass-through to the shared rules lookup, which takes both the hop IP and an
    /// optional hop geo id.
    /// </summary>
    private static async Task<AtlasTracerouteHopGeoEntity?> ResolveHopGeoRowAsync(
        AlreLioDbContext db,
        string hopIp,
        Guid? hopGeoId,
        CancellationToken cancellationToken)
    {
        return await AtlasHopDeviceGeoRules.ResolveHopGeoRowAsync(db, hopIp, hopGeoId, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// This overload opens and disposes its own context around the context-taking overload below.
    /// </summary>
    private async Task<bool> HasOpenTaskForIpv4Async(string hopIp, CancellationToken cancellationToken)
    {
        var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            return await HasOpenTaskForIpv4Async(db, hopIp, cancellationToken);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Any open triangulation task whose payload TargetIpv4 equals the given IP counts, PoP or hop.
    /// The comparison is exact, so callers pass an already-trimmed IP.
    /// </summary>
    private static Task<bool> HasOpenTaskForIpv4Async(
        AlreLioDbContext db,
        string hopIp,
        CancellationToken cancellationToken)
    {
        return AlreLioOpenTaskLookup.HasOpenTaskAsync(
            db,
            AlreLioTaskTypes.AtlasGeoTriangulate,
            payload => payload.TargetIpv4 == hopIp,
            AtlasGeoTriangulateTaskPayload.Deserialize,
            cancellationToken);
    }

    /// <summary>
    /// Fails the first open hop-geo task found for <paramref name="hopIp"/> when it is older than
    /// <paramref name="staleAfter"/>.
    /// </summary>
    public async Task<bool> TryReleaseStaleHopGeoTaskAsync(
        string hopIp,
        TimeSpan staleAfter,
        CancellationToken cancellationToken = default)
    {
        // Blank input is a caller error and throws, while a non-public IP below just returns
        // false.
        if (string.IsNullOrWhiteSpace(hopIp))
        {
            throw new ArgumentException("hopIp is required.", nameof(hopIp));
        }

        // A zero or negative window would make every task stale, so it is rejected.
        if (staleAfter <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(staleAfter));
        }

        // The trimmed IP is used for the routability check, the payload match and the log entry.
        var measurementHopIp = hopIp.Trim();
        if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(measurementHopIp))
        {
            return false;
        }

        // Example: with staleAfter of 30 minutes and now at 12:00, the cutoff is 11:30. A task
        // active since 11:20 is stale; one active since 11:45 is not.
        var cutoff = DateTime.UtcNow - staleAfter;
        var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // All open hop-kind tasks are loaded with no cap and filtered in memory, because the
            // IP lives inside the JSON payload.
            var openTasks = await AlreLioOpenTaskLookup.OpenTasks(db.Tasks, AlreLioTaskTypes.AtlasGeoTriangulate)
                .Where(t => t.PayloadJson.Contains("\"TargetKind\":\"traceroute_hop\""))
                .ToListAsync(cancellationToken);

            AlreLioTaskEntity? staleTask = null;
            foreach (var open in openTasks)
            {
                AtlasGeoTriangulateTaskPayload payload;
                try
                {
                    payload = AtlasGeoTriangulateTaskPayload.Deserialize(open.PayloadJson);
                }
                catch
                {
                    continue;
                }

                // The payload IP is compared ordinally and untrimmed against the trimmed argument.
                if (!payload.IsHopTarget
                    || !string.Equals(payload.TargetIpv4, measurementHopIp, StringComparison.Ordinal))
                {
                    continue;
                }

                // A Running task ages from StartedAt, falling back to CreatedAt. A Pending task
                // ages from CreatedAt.
                var activityAt = open.Status == AlreLioTaskStatus.Running
                    ? open.StartedAt ?? open.CreatedAt
                    : open.CreatedAt;
                // The first matching task decides the outcome: if it is still fresh the method
                // returns false without looking at later matches. At most one task is released per
                // call.
                if (activityAt > cutoff)
                {
                    return false;
                }

                staleTask = open;
                break;
            }

            if (staleTask is null)
            {
                return false;
            }

            var utcNow = DateTime.UtcNow;
            // The old status is captured before it is overwritten so the log records what was
            // released.
            var releasedStatus = staleTask.Status;
            staleTask.Status = AlreLioTaskStatus.Failed;
            staleTask.ErrorMessage = StaleHopGeoTaskReleaseMessage;
            staleTask.CompletedAt = utcNow;
            await db.SaveChangesAsync(cancellationToken);
            _logger.LogInformation(
                "Atlas hop geo sanity: released stale {Status} task {TaskId} for hop {HopIp}.",
                releasedStatus,
                staleTask.Id,
                measurementHopIp);
            return true;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Creates one hop triangulation task for a hop whose refinement is in progress when no task for
    /// the hop IP is already open and no registered complete estimate exists.
    /// </summary>
    public async Task<bool> EnqueueSanityRecoveryHopMeasurementAsync(
        string hopIp,
        CancellationToken cancellationToken = default)
    {
        // RIPE configuration is checked before argument validation, so with RIPE off even a blank
        // hopIp returns false rather than throwing.
        if (!_atlasConfig.IsRipeConfigured)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(hopIp))
        {
            throw new ArgumentException("hopIp is required.", nameof(hopIp));
        }

        var measurementHopIp = hopIp.Trim();
        if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(measurementHopIp))
        {
            return false;
        }

        var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            // An open task for this IP of any kind blocks the enqueue, which keeps at most one
            // open task per IP from this path.
            if (await HasOpenTaskForIpv4Async(db, measurementHopIp, cancellationToken))
            {
                return false;
            }

            // The hop row is loaded tracked because the refinement promotion below mutates it and
            // is saved together with the new task.
            var hop = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.HopIp == measurementHopIp, cancellationToken);
            if (hop is null || hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending)
            {
                return false;
            }

            // Only InProgress refinement continues; a missing hop or any other status returns
            // false.
            if (hop.RefinementStatusKind != AtlasHopRefinementStatusKind.InProgress)
            {
                return false;
            }

            var writeTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
                .ConfigureAwait(false);
            if (AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(writeTarget))
            {
                return false;
            }

            // The shared rules decide from contributor best-RTT data and configuration whether a
            // RIPE hop enqueue is blocked.
            if (await AtlasHopDeviceGeoRules.IsRipeHopGeoEnqueueBlockedAsync(
                    db,
                    _contributorBestRtt,
                    hop,
                    measurementHopIp,
                    _atlasConfig,
                    cancellationToken)
                .ConfigureAwait(false))
            {
                return false;
            }

            // Within the cooldown window a recently triangulated hop that does not need
            // retriangulation is skipped. The exception is when the best-probe RTT spread calls
            // for worldwide discovery.
            var cooldownCutoff = DateTime.UtcNow - HopTriangulationCooldown;
            if (!AtlasHopGeoRetriangulationRules.NeedsRetriangulation(hop)
                && await WasTriangulatedRecentlyAsync(db, measurementHopIp, cooldownCutoff, cancellationToken))
            {
                var worldwideDiscovery = await AtlasHopGeoBestProbeRttSpreadRipeGate
                    .RequiresWorldwideDiscoveryAsync(
                        _contributorBestRtt,
                        measurementHopIp,
                        _atlasConfig,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!worldwideDiscovery)
                {
                    return false;
                }
            }

            var now = DateTime.UtcNow;
            var taskId = Guid.NewGuid();
            // The hop payload is built from the trimmed IP and the hop row id, with the remaining
            // arguments empty.
            var payload = AtlasGeoTriangulateTaskPayload.ForTracerouteHop(
                measurementHopIp,
                hop.Id,
                Guid.Empty,
                null);
            payload.Trigger = "sanity";

            // The Pending task and the hop promotion are committed in one SaveChanges, so neither
            // is stored without the other.
            db.Tasks.Add(new AlreLioTaskEntity
            {
                Id = taskId,
                TaskType = AlreLioTaskTypes.AtlasGeoTriangulate,
                Status = AlreLioTaskStatus.Pending,
                RequestedBy = "system",
                PayloadJson = payload.ToJson(),
                CreatedAt = now,
            });
            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(hop, writeTarget, now);
            await db.SaveChangesAsync(cancellationToken);
            // The operator log entry is written only after the save succeeds, and carries the new
            // task id.
            AtlasHopGeoTriangulationOperatorLog.RipeGeoTaskRefineStarted(_logger, measurementHopIp, taskId);

            return true;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Runs hop triangulation for <see cref="AlreLioTaskStatus.Running"/> rows that are not
    /// already executing in-process.
    /// </summary>
    public async Task<int> TryAdvanceRunningHopTriangulationTasksAsync(
        CancellationToken cancellationToken = default)
    {
        if (!_atlasConfig.IsRipeConfigured)
        {
            return 0;
        }

        // Ids are read through a short-lived no-tracking context that is disposed before
        // execution, so each orchestrator run works independently of it.
        var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        List<Guid> runningIds;
        try
        {
            // Running hop tasks are ordered by start time, falling back to creation time, which
            // puts the longest-running first.
            runningIds = await db.Tasks.AsNoTracking()
                .Where(t => t.TaskType == AlreLioTaskTypes.AtlasGeoTriangulate
                    && t.Status == AlreLioTaskStatus.Running
                    && t.PayloadJson.Contains("\"TargetKind\":\"traceroute_hop\""))
                .OrderBy(t => t.StartedAt ?? t.CreatedAt)
                .Select(t => t.Id)
                .ToListAsync(cancellationToken);
        }
        finally
        {
            await db.DisposeAsync();
        }

        if (runningIds.Count == 0)
        {
            return 0;
        }

        // Ids present in _inFlightHopTaskIds are already executing in this process; only the
        // others are re-driven.
        var stalledIds = runningIds
            .Where(id => !_inFlightHopTaskIds.ContainsKey(id))
            .ToList();

        if (stalledIds.Count == 0)
        {
            return 0;
        }

        // All stalled tasks run concurrently and WhenAll waits for every one. An exception from
        // any run surfaces here instead of the count being returned.
        await Task.WhenAll(stalledIds.Select(id => _orchestrator.ExecuteAsync(id, cancellationToken)))
            .ConfigureAwait(false);

        return stalledIds.Count;
    }

    /// <summary>
    /// When a payload cannot be deserialized, the presence of a TargetIpv4 key in the raw JSON is
    /// taken as the hop indicator.
    /// </summary>
    private static bool IsHopPayloadJson(string payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return false;
        }

        try
        {
            return AtlasGeoTriangulateTaskPayload.Deserialize(payloadJson).IsHopTarget;
        }
        catch
        {
            return payloadJson.Contains("\"TargetIpv4\"", StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Builds a map from measurement hop IP to its trace RTT paired with the path endpoint RTT. If
    /// several trace hops resolve to the same measurement IP, the later hop in the list overwrites
    /// the earlier one. An empty map is returned for no hops or a missing or non-positive endpoint
    /// RTT.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, AtlasHopGeoPopRttPathAnchors.HopTraceRttContext>>
        BuildTraceRttByMeasurementHopIpAsync(
            Guid sourceAgentId,
            Guid? targetAgentId,
            IReadOnlyList<AtlasTracerouteHopItem>? tracerouteHops,
            CancellationToken cancellationToken)
    {
        if (tracerouteHops is null || tracerouteHops.Count == 0)
        {
            return new Dictionary<string, AtlasHopGeoPopRttPathAnchors.HopTraceRttContext>();
        }

        var pathEndpointRttMs = AtlasHopGeoPopRttPathAnchors.ResolvePathEndpointRttMs(tracerouteHops);
        if (!pathEndpointRttMs.HasValue || pathEndpointRttMs.Value <= 0)
        {
            return new Dictionary<string, AtlasHopGeoPopRttPathAnchors.HopTraceRttContext>();
        }

        var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        try
        {
            var map = new Dictionary<string, AtlasHopGeoPopRttPathAnchors.HopTraceRttContext>(
                StringComparer.Ordinal);
            foreach (var hop in tracerouteHops)
            {
                // Hops that are not publicly routable, or whose RTT is null, zero or negative, are
                // left out.
                if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(hop.HopIp) ||
                    hop.RttMs is not > 0)
                {
                    continue;
                }

                // The trace hop IP is mapped through the device cluster to the IP the measurements
                // are keyed by.
                var hopIp = await _hopDeviceCluster
                    .ResolveMeasurementHopIpAsync(db, hop.HopIp, cancellationToken)
                    .ConfigureAwait(false);
                map[hopIp] = new AtlasHopGeoPopRttPathAnchors.HopTraceRttContext(
                    hop.RttMs.Value,
                    pathEndpointRttMs.Value);
            }

            return map;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Claims the oldest due Pending PoP-target task and then executes it after the lookup context
    /// is disposed. It returns false when nothing is due or the claim fails.
    /// </summary>
    public async Task<bool> TryExecuteNextPendingTaskAsync(CancellationToken cancellationToken = default)
    {
        var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        Guid pendingId;
        try
        {
            pendingId = await db.Tasks.AsNoTracking()
                .Where(t => t.TaskType == AlreLioTaskTypes.AtlasGeoTriangulate
                    && t.Status == AlreLioTaskStatus.Pending
                    && t.PayloadJson.Contains("\"TargetKind\":\"pop\""))
                .OrderBy(t => t.CreatedAt)
                .WhereDueForExecution(DateTime.UtcNow)
                .Select(t => t.Id)
                .FirstOrDefaultAsync(cancellationToken);

            // FirstOrDefaultAsync yields Guid.Empty when no task matches, so that value means
            // nothing to do.
            if (pendingId == Guid.Empty)
            {
                return false;
            }

            var utcNow = DateTime.UtcNow;
            // The claim happens in the lookup context; if it fails, no execution is started.
            if (!await TryClaimPendingTaskAsync(db, pendingId, utcNow, cancellationToken))
            {
                return false;
            }
        }
        finally
        {
            await db.DisposeAsync();
        }

        await ExecuteClaimedTaskAsync(pendingId, cancellationToken);
        return true;
    }

    /// <summary>
    /// Runs triangulation for running PoP-target tasks the background poller missed; returns true
    /// when at least one was advanced.
    /// </summary>
    public async Task<bool> TryAdvanceRunningTriangulationTaskAsync(
        CancellationToken cancellationToken = default)
    {
        // The count from the PoP advance is reduced to true when it is greater than zero.
        return await TryAdvanceRunningPopTriangulationTasksAsync(cancellationToken).ConfigureAwait(false) > 0;
    }

}
