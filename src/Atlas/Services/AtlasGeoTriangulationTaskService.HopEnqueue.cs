/*
 * Turns traceroute hops, scheduled sweeps and operator requests into pending
 * "atlas.geo.triangulate" task rows, and runs pending rows through the orchestrator. The hop paths
 * put each candidate through the same kinds of gates before a task is added: a public routable
 * IPv4 address, not an agent's own address or a forbidden landmark, an existing hop row, the
 * device-geo block rule, a chance to settle from stored samples, the cooldown, and no open task
 * for the IP. Adding a task goes with promoting the hop's refinement status, and all of it happens
 * on one timestamp. The two batch methods work inside a transaction and save and commit only when
 * something changed. Execution first returns orphaned tasks to Pending, then picks the oldest
 * pending rows and runs them one at a time, with an in-flight set so a task id is never run twice
 * at once by this instance.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using System.Linq.Expressions;
using AlreLio.Atlas.Ingestion;
using AlreLio.Atlas.Seed;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Atlas.Services;

/// <inheritdoc />
public sealed partial class AtlasGeoTriangulationTaskService : IAtlasGeoTriangulationTaskService
{
    /// <summary>
    /// Each public method creates its own context from this factory, so no context or change
    /// tracker is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasMeasurementPlanner _planner;
    private readonly IAtlasTriangulationSampleAggregator _triangulationSampleAggregator;
    private readonly IAtlasGeoTriangulationOrchestrator _orchestrator;
    private readonly IAtlasPopRipeBootstrapService _popRipeBootstrap;
    private readonly IAtlasHopDeviceClusterService _hopDeviceCluster;
    private readonly IAtlasTriangulationContributorBestRttService _contributorBestRtt;
    private readonly IAtlasTracerouteStoreService _tracerouteStore;
    private readonly AtlasConfig _atlasConfig;
    private readonly ILogger<AtlasGeoTriangulationTaskService> _logger;
    /// <summary>
    /// Used as a concurrent set of task ids being executed; the byte value is never read.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _inFlightHopTaskIds = new();

    private const string StaleHopGeoTaskReleaseMessage = "Hop geo sanity: stale open task released for recovery.";

    public AtlasGeoTriangulationTaskService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasMeasurementPlanner planner,
        IAtlasTriangulationSampleAggregator triangulationSampleAggregator,
        IAtlasGeoTriangulationOrchestrator orchestrator,
        IAtlasPopRipeBootstrapService popRipeBootstrap,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        AtlasConfig atlasConfig,
        ILogger<AtlasGeoTriangulationTaskService> logger)
    {
        _dbFactory = dbFactory;
        _planner = planner;
        _triangulationSampleAggregator = triangulationSampleAggregator;
        _orchestrator = orchestrator;
        _popRipeBootstrap = popRipeBootstrap;
        _hopDeviceCluster = hopDeviceCluster;
        _contributorBestRtt = contributorBestRtt;
        _tracerouteStore = tracerouteStore;
        _atlasConfig = atlasConfig;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<int> EnqueueHopIpsAfterTracerouteAsync(
        IReadOnlyList<string> hopIps,
        Guid sourceAgentId,
        Guid? targetAgentId,
        IReadOnlyList<AtlasTracerouteHopItem>? tracerouteHops = null,
        CancellationToken cancellationToken = default)
    {
        // Returns 0 without opening a context when RIPE is not configured or no hop IPs were
        // given.
        if (!_atlasConfig.IsRipeConfigured || hopIps.Count == 0)
        {
            return 0;
        }

        // Built before the context and transaction are opened and keyed by measurement hop IP;
        // each hop's slice is taken later through BuildTraceRttContext.
        var traceRttByMeasurementHopIp = await BuildTraceRttByMeasurementHopIpAsync(
                sourceAgentId,
                targetAgentId,
                tracerouteHops,
                cancellationToken)
            .ConfigureAwait(false);

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The transaction covers every per-hop read and the final save; if nothing changed it is
        // disposed without a commit.
        await using var transaction =
            await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        var agentPublicIps = await AtlasGeoTriangulationOrchestrator.ListAgentPublicIpv4Async(db, cancellationToken).ConfigureAwait(false);
        // A hop triangulated after this instant counts as recent; for example, a six-hour cooldown
        // read at 12:00 UTC gives a cutoff of 06:00 UTC.
        var cooldownCutoff = DateTime.UtcNow - HopTriangulationCooldown;
        var enqueued = 0;
        // One timestamp is shared by every task row and status change made in this call.
        var now = DateTime.UtcNow;
        var changed = false;

        // Duplicates are removed after trimming with an ordinal comparison, so an address listed
        // twice is processed once.
        foreach (var hopIp in hopIps
                     .Where(AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4)
                     .Select(x => x.Trim())
                     .Distinct(StringComparer.Ordinal))
        {
            // Only the IP is known here, so the landmark check gets a null hostname.
            if (agentPublicIps.Contains(hopIp) ||
                AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(null, hopIp))
            {
                continue;
            }

            // A hop can map to a different measurement IP; every later lookup, gate and the task
            // payload use that IP rather than the traceroute one.
            var measurementHopIp = await _hopDeviceCluster
                .ResolveMeasurementHopIpAsync(db, hopIp, cancellationToken)
                .ConfigureAwait(false);
            // An extra alias check applies only when the measurement IP differs from the
            // traceroute hop.
            if (!hopIp.Equals(measurementHopIp, StringComparison.Ordinal) &&
                await ShouldSkipAliasRipeEnqueueAsync(db, measurementHopIp, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            var hop = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.HopIp == measurementHopIp, cancellationToken)
                .ConfigureAwait(false);
            // Without a hop row there is nothing to promote, so no task is added; rows still
            // Pending are skipped as well.
            if (hop is null || hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending)
            {
                continue;
            }

            if (await AtlasHopDeviceGeoRules.IsRipeHopGeoEnqueueBlockedAsync(
                    db,
                    _contributorBestRtt,
                    hop,
                    measurementHopIp,
                    _atlasConfig,
                    cancellationToken)
                .ConfigureAwait(false))
            {
                // Setting changed makes the final save and commit run although no task is added,
                // so any tracked edits made for this hop are kept.
                changed = true;
                continue;
            }

            // When stored samples settle the hop, no RIPE task is needed; the trace RTT context
            // passed is the one for this measurement IP.
            if (await TrySkipRipeEnqueueUsingStoredSamplesAsync(
                    db,
                    hop,
                    sourceAgentId,
                    targetAgentId,
                    now,
                    AtlasHopGeoPopRttPathAnchors.BuildTraceRttContext(traceRttByMeasurementHopIp, measurementHopIp),
                    cancellationToken)
                .ConfigureAwait(false))
            {
                changed = true;
                continue;
            }

            // A recent triangulation skips the hop only when worldwide discovery is not required;
            // a required discovery overrides the cooldown.
            if (await WasTriangulatedRecentlyAsync(db, measurementHopIp, cooldownCutoff, cancellationToken)
                    .ConfigureAwait(false) &&
                !await AtlasHopGeoBestProbeRttSpreadRipeGate.RequiresWorldwideDiscoveryAsync(
                        _contributorBestRtt,
                        measurementHopIp,
                        _atlasConfig,
                        cancellationToken)
                    .ConfigureAwait(false))
            {
                continue;
            }

            // Checked after all other gates, so an IP that already has an open task never gets a
            // second one from this path.
            if (await HasOpenTaskForIpv4Async(db, measurementHopIp, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            var taskId = Guid.NewGuid();
            // The payload records the measurement IP, the hop row id and both agents of the
            // traceroute.
            db.Tasks.Add(new AlreLioTaskEntity
            {
                Id = taskId,
                TaskType = "atlas.geo.triangulate",
                Status = AlreLioTaskStatus.Pending,
                RequestedBy = "system",
                PayloadJson = AtlasGeoTriangulateTaskPayload.ForTracerouteHop(
                        measurementHopIp,
                        hop.Id,
                        sourceAgentId,
                        targetAgentId)
                    .ToJson(),
                CreatedAt = now
            });

            // The write target decides whether the hop is promoted; the helper leaves a hop alone
            // when a registered complete estimate exists.
            var writeTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(
                    db,
                    hop,
                    cancellationToken)
                .ConfigureAwait(false);
            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(hop, writeTarget, now);
            enqueued++;
            changed = true;
        }

        // Save and commit happen together and only when at least one hop changed; otherwise the
        // transaction is rolled back on disposal.
        if (changed)
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // Counts tasks added, not hops changed in other ways.
        return enqueued;
    }

    /// <inheritdoc />
    public async Task<int> EnqueueDuePendingHopMeasurementsAsync(int batchSize, CancellationToken cancellationToken = default)
    {
        // A zero or negative batch size enqueues nothing.
        if (!_atlasConfig.IsRipeConfigured || batchSize <= 0)
        {
            return 0;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var agentPublicIps = await AtlasGeoTriangulationOrchestrator.ListAgentPublicIpv4Async(db, cancellationToken).ConfigureAwait(false);
        var cooldownCutoff = DateTime.UtcNow - HopTriangulationCooldown;
        // In-progress rows become eligible again only after at least one minute without an update.
        var inProgressRetryCutoff = DateTime.UtcNow - TimeSpan.FromMinutes(1);

        // Loads up to twice the batch size to leave room for skipped rows; for a batch of 5, up to
        // 10 rows are read and the loop stops after 5 tasks. InProgress rows sort first, most
        // recently updated first.
        var candidates = await db.AtlasTracerouteHopGeos
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending ||
                x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress)
            .Where(x => x.RefinementStatusKind != AtlasHopRefinementStatusKind.Pending)
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending ||
                x.UpdatedAtUtc <= inProgressRetryCutoff)
            .OrderByDescending(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress)
            .ThenByDescending(x => x.UpdatedAtUtc)
            .Take(batchSize * 2)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var enqueued = 0;
        var now = DateTime.UtcNow;
        var changed = false;

        foreach (var hop in candidates)
        {
            // Stops once the batch is filled, even if candidates remain.
            if (enqueued >= batchSize)
            {
                break;
            }

            // The hop row carries hostname and ASN, so the landmark check gets more than the IP
            // here.
            if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(hop.HopIp) ||
                agentPublicIps.Contains(hop.HopIp) ||
                AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(hop.Hostname, hop.HopIp, hop.Asn))
            {
                continue;
            }

            // No alias resolution on this path; the row's own HopIp is used throughout.
            if (await HasOpenTaskForIpv4Async(db, hop.HopIp, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            var writeTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(
                    db,
                    hop,
                    cancellationToken)
                .ConfigureAwait(false);
            // A registered complete estimate needs no task; the hop's status is still updated
            // through the helper and saved.
            if (AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(writeTarget))
            {
                AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(hop, writeTarget, now);
                changed = true;
                continue;
            }

            // A blocked hop gets no task.
            if (await AtlasHopDeviceGeoRules.IsRipeHopGeoEnqueueBlockedAsync(
                    db,
                    _contributorBestRtt,
                    hop,
                    hop.HopIp,
                    _atlasConfig,
                    cancellationToken)
                .ConfigureAwait(false))
            {
                if (AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(writeTarget) &&
                    hop.RefinementStatusKind != AtlasHopRefinementStatusKind.Complete)
                {
                    hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Complete;
                    hop.UpdatedAtUtc = now;
                    changed = true;
                }

                continue;
            }

            // Best-RTT rows for this hop feed the spread gate that decides whether RIPE is used
            // regardless of cooldown.
            var aggregatedRows = await _contributorBestRtt
                .ListForHopTargetsAsync(new[] { hop.HopIp }, cancellationToken)
                .ConfigureAwait(false);
            // On the spread-gate path the cooldown is not consulted; only stored samples can stop
            // the task.
            if (AtlasHopDeviceGeoRules.ShouldEnqueueRipeForSpreadGateHop(writeTarget, aggregatedRows, _atlasConfig))
            {
                if (await TrySkipRipeEnqueueUsingStoredSamplesAsync(
                        db,
                        hop,
                        null,
                        null,
                        now,
                        popRttTraceContext: null,
                        cancellationToken: cancellationToken)
                    .ConfigureAwait(false))
                {
                    changed = true;
                    continue;
                }

                // Scheduled tasks have no traceroute agents, so the source is Guid.Empty and the
                // target is null.
                var spreadPayload = AtlasGeoTriangulateTaskPayload.ForTracerouteHop(
                    hop.HopIp,
                    hop.Id,
                    Guid.Empty,
                    null);
                spreadPayload.Trigger = "scheduled";

                db.Tasks.Add(new AlreLioTaskEntity
                {
                    Id = Guid.NewGuid(),
                    TaskType = "atlas.geo.triangulate",
                    Status = AlreLioTaskStatus.Pending,
                    RequestedBy = "system",
                    PayloadJson = spreadPayload.ToJson(),
                    CreatedAt = now
                });

                // The write target is resolved again after the task row is added, and that result
                // drives the promotion.
                var spreadWriteTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(
                        db,
                        hop,
                        cancellationToken)
                    .ConfigureAwait(false);
                AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(
                    hop,
                    spreadWriteTarget,
                    now);
                enqueued++;
                changed = true;
                continue;
            }

            // Outside the spread gate, stored samples are tried first and the cooldown second, as
            // on the traceroute path.
            if (await TrySkipRipeEnqueueUsingStoredSamplesAsync(
                    db,
                    hop,
                    null,
                    null,
                    now,
                    popRttTraceContext: null,
                    cancellationToken: cancellationToken)
                .ConfigureAwait(false))
            {
                changed = true;
                continue;
            }

            // Same cooldown rule as the traceroute path: recent hops are skipped unless worldwide
            // discovery is required.
            if (await WasTriangulatedRecentlyAsync(db, hop.HopIp, cooldownCutoff, cancellationToken)
                    .ConfigureAwait(false) &&
                !await AtlasHopGeoBestProbeRttSpreadRipeGate.RequiresWorldwideDiscoveryAsync(
                        _contributorBestRtt,
                        hop.HopIp,
                        _atlasConfig,
                        cancellationToken)
                    .ConfigureAwait(false))
            {
                continue;
            }

            // Same payload shape as the spread-gate branch, also marked as scheduled.
            var payload = AtlasGeoTriangulateTaskPayload.ForTracerouteHop(
                hop.HopIp,
                hop.Id,
                Guid.Empty,
                null);
            payload.Trigger = "scheduled";

            db.Tasks.Add(new AlreLioTaskEntity
            {
                Id = Guid.NewGuid(),
                TaskType = "atlas.geo.triangulate",
                Status = AlreLioTaskStatus.Pending,
                RequestedBy = "system",
                PayloadJson = payload.ToJson(),
                CreatedAt = now
            });

            var scheduledWriteTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(
                    db,
                    hop,
                    cancellationToken)
                .ConfigureAwait(false);
            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(
                hop,
                scheduledWriteTarget,
                now);
            enqueued++;
            changed = true;
        }

        // Nothing is written unless some hop changed or a task was added.
        if (changed)
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        return enqueued;
    }

    /// <inheritdoc />
    public async Task<Guid?> EnqueueOperatorMeasurementAsync(
        string hopIp,
        string? requestedBy,
        CancellationToken cancellationToken = default)
    {
        // Unlike the hop paths, there is no RIPE configuration check, routability check or hop row
        // lookup; the IP is only trimmed.
        if (string.IsNullOrWhiteSpace(hopIp))
        {
            throw new ArgumentException("hopIp is required.", nameof(hopIp));
        }

        // The target is a manual IP rather than a traceroute hop, so no hop id or agents are set.
        return await EnqueueOperatorGeoTriangulateAsync(
                new AtlasGeoTriangulateTaskPayload
                {
                    TargetKind = AtlasGeoTriangulateTargetKinds.ManualIp,
                    TargetIpv4 = hopIp.Trim(),
                    Trigger = "operator",
                },
                requestedBy,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the open task already queued for the payload's IP, otherwise queues a new pending
    /// task for it.
    /// </summary>
    private async Task<Guid?> EnqueueOperatorGeoTriangulateAsync(
        AtlasGeoTriangulateTaskPayload payload,
        string? requestedBy,
        CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Open tasks are matched by deserialising their payloads and comparing TargetIpv4 exactly,
        // which depends on the caller having trimmed the IP.
        var openTaskId = await AlreLio.Data.Persistence.Tasks.AlreLioOpenTaskLookup.FindOpenTaskIdAsync(
                db,
                "atlas.geo.triangulate",
                open => open.IsHopTarget && open.TargetIpv4 == payload.TargetIpv4,
                AtlasGeoTriangulateTaskPayload.Deserialize,
                cancellationToken)
            .ConfigureAwait(false);
        if (openTaskId is not null)
        {
            return openTaskId;
        }

        var taskId = Guid.NewGuid();
        // No transaction here; a blank requester falls back to "operator", and any other value is
        // trimmed.
        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = taskId,
            TaskType = "atlas.geo.triangulate",
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = string.IsNullOrWhiteSpace(requestedBy) ? "operator" : requestedBy.Trim(),
            PayloadJson = payload.ToJson(),
            CreatedAt = DateTime.UtcNow
        });
        // Only reached when no open task matched, so the returned id is always that of the new
        // row.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return taskId;
    }

    /// <inheritdoc />
    public async Task<int> TryExecutePendingHopTasksAsync(int maxParallel, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var recoveryCutoff = DateTime.UtcNow - TimeSpan.FromMinutes(5);
        // A task is treated as orphaned when it started more than five minutes ago (the task row
        // keeps no heartbeat). Pending rows that still carry a StartedAt are included.
        var orphanStarted = await db.Tasks
            .Where(x => x.TaskType == "atlas.geo.triangulate" &&
                (x.Status == AlreLioTaskStatus.Running ||
                    x.Status == AlreLioTaskStatus.Pending) &&
                x.CompletedAt == null &&
                x.StartedAt != null &&
                x.StartedAt < recoveryCutoff)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (orphanStarted.Count > 0)
        {
            // Orphans go back to Pending with start cleared, so the pick-up query
            // below can select them in this same call.
            await db.Tasks
                .Where(x => orphanStarted.Contains(x.Id))
                .ExecuteUpdateAsync(
                    setters => setters
                        .SetProperty(x => x.Status, AlreLioTaskStatus.Pending)
                        .SetProperty(x => x.StartedAt, (DateTime?)null)
                        .SetProperty(x => x.ErrorMessage, "Released by sweeper; worker restarted."),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Oldest pending tasks first; the limit is clamped to 1 through 8, so 0 picks one task and
        // 20 picks eight.
        var pendingIds = await db.Tasks
            .Where(x => x.TaskType == "atlas.geo.triangulate" && x.Status == AlreLioTaskStatus.Pending)
            .OrderBy(x => x.CreatedAt)
            .Select(x => x.Id)
            .Take(Math.Clamp(maxParallel, 1, 8))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Tasks run one after another, each awaited before the next starts.
        foreach (var taskId in pendingIds)
        {
            await ExecuteTrackedHopTaskAsync(taskId, cancellationToken).ConfigureAwait(false);
        }

        // Counts ids picked, including any skipped as already in flight or whose execution failed.
        return pendingIds.Count;
    }

    private async Task ExecuteTrackedHopTaskAsync(Guid taskId, CancellationToken cancellationToken)
    {
        // TryAdd fails when this instance is already running the same task id, and the call then
        // returns without running it.
        if (!_inFlightHopTaskIds.TryAdd(taskId, 0))
        {
            return;
        }

        try
        {
            await _orchestrator.ExecuteAsync(taskId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Failures are logged and swallowed so the caller's loop goes on; when cancellation
            // was requested the exception propagates instead.
            _logger.LogWarning("Atlas hop geo triangulation task {TaskId} execution failed.", taskId);
        }
        finally
        {
            // Removing the id in finally lets a later sweep run the task again after success,
            // failure or cancellation.
            _inFlightHopTaskIds.TryRemove(taskId, out _);
        }
    }

    /// <inheritdoc />
    public Task<bool> HasOpenTriangulationTaskForTargetIpv4Async(
        string targetIpv4,
        CancellationToken cancellationToken = default)
    {
        // Blank input throws; the trimmed IP goes to the overload that takes no context.
        if (string.IsNullOrWhiteSpace(targetIpv4))
        {
            throw new ArgumentException("targetIpv4 is required.", nameof(targetIpv4));
        }

        return HasOpenTaskForIpv4Async(targetIpv4.Trim(), cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> TryEnqueueHopRetriangulationForDiskAuditAsync(
        string hopIp,
        CancellationToken cancellationToken = default)
    {
        // The configuration check comes before argument validation, so a blank IP returns false
        // instead of throwing when RIPE is not configured.
        if (!_atlasConfig.IsRipeConfigured)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(hopIp))
        {
            throw new ArgumentException("hopIp is required.", nameof(hopIp));
        }

        var measurementHopIp = hopIp.Trim();
        // Non-public or malformed addresses return false rather than throwing.
        if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(measurementHopIp))
        {
            return false;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // This path does no alias resolution, cooldown check or stored-sample check; an open task
        // for the IP is the first gate.
        if (await HasOpenTaskForIpv4Async(db, measurementHopIp, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        var hop = await db.AtlasTracerouteHopGeos
            .FirstOrDefaultAsync(x => x.HopIp == measurementHopIp, cancellationToken)
            .ConfigureAwait(false);
        // A missing hop row or one still Pending returns false.
        if (hop is null || hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending)
        {
            return false;
        }

        // A blocked hop returns false without any write.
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

        var now = DateTime.UtcNow;
        var writeTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(
                db,
                hop,
                cancellationToken)
            .ConfigureAwait(false);

        var taskId = Guid.NewGuid();
        var payload = AtlasGeoTriangulateTaskPayload.ForTracerouteHop(
            measurementHopIp,
            hop.Id,
            Guid.Empty,
            null);
        // Marked as a startup trigger, with no agents, like the scheduled tasks.
        payload.Trigger = "startup";

        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = taskId,
            TaskType = "atlas.geo.triangulate",
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = "system",
            PayloadJson = payload.ToJson(),
            CreatedAt = now
        });

        // The task row and the hop's status change go out in one save, without an explicit
        // transaction.
        AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(hop, writeTarget, now);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Logged only after the save has succeeded.
        AtlasHopGeoTriangulationOperatorLog.RipeGeoTaskRefineStarted(_logger, measurementHopIp, taskId);
        return true;
    }

    /// <inheritdoc />
    public async Task<int> PromoteHopGeoRefinementAfterRipeCoordinateApplyAsync(
        CancellationToken cancellationToken = default)
    {
        // Rows are streamed and tracked by this context, so the changes made in the callback are
        // picked up by SaveChanges.
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var promoted = 0;
        // Only pending rows that already have a latitude are promoted (the hop row keeps no record of
        // where its coordinates came from). Rows are tracked and changed in memory; UpdatedAtUtc
        // is left untouched.
        await db.AtlasTracerouteHopGeos
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending &&
                x.Latitude != null)
            .ForEachAsync(
                row =>
                {
                    // The counter is raised inside the callback, so the return value equals the
                    // number of rows moved to InProgress.
                    row.RefinementStatusKind = AtlasHopRefinementStatusKind.InProgress;
                    promoted++;
                },
                cancellationToken)
            .ConfigureAwait(false);

        // Nothing is saved when no row qualified, and 0 is returned.
        if (promoted > 0)
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        return promoted;
    }
}
