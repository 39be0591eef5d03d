/*
 * Runs a fixed sequence of repair passes over stored traceroute hop geo estimates after the host
 * has started, and returns a completion payload holding one counter per pass. The order is:
 * rebuild measurement plans that use unsupported legacy JSON, an optional phase 0 audit of hop
 * estimates against the best-probe RTT disk, phase 1 stored-sample refinement, phase 2 mesh probe
 * re-registration, an RIPE-only pass that promotes, dismisses and enqueues hop geo work, and
 * finally path trace plan refresh plus the scheduled triangulation enqueue. Each pass opens its
 * own database context from the shared factory, and the phase 0 pass opens one per batch. When a
 * progress object is supplied, each pass reports a start and an end phase to it. A synchronous
 * wrapper runs the whole sequence without progress reporting.
 */
using System;
using System.Collections.Generic;
using AlreLio.Shared.Hosting;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

public sealed class AtlasStartupReconciliationService : IAtlasStartupReconciliationService
{
    /// <summary>
    /// Each phase creates and disposes its own context from this factory, so no tracked entities
    /// are carried from one phase to the next.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasTriangulationContributorBestRttService _contributorBestRtt;
    private readonly IAtlasTracerouteStoreService _tracerouteStore;
    private readonly IAtlasHopDeviceClusterService _hopDeviceCluster;
    private readonly IAtlasHopRefinementPlanner _hopRefinementPlanner;
    private readonly IAtlasMeasurementPlanner _measurementPlanner;
    private readonly IAtlasGeoTriangulationTaskService _geoTriangulationTasks;
    private readonly IAtlasPopPathTracePlanService _pathTracePlanService;
    private readonly AtlasConfig _atlasConfig;
    private readonly ILogger<AtlasStartupReconciliationService> _logger;

    /// <summary>
    /// Used twice: as the batch size for phase 1 refinement, and as the cap on how many hop IPs
    /// phase 2 re-registers.
    /// </summary>
    private const int StoredSampleBatchSize = 100;
    /// <summary>
    /// Upper bound passed to the RIPE pass that enqueues due pending hop measurements. It has no
    /// effect when RIPE is not configured.
    /// </summary>
    private const int HopEnqueueBatchSize = 50;
    /// <summary>
    /// Upper bound on how many due scheduled triangulation tasks the final phase enqueues in one
    /// call.
    /// </summary>
    private const int PopScheduleBatchSize = 20;
    /// <summary>
    /// Pause between phase 0 batches. It is only waited on after a full batch, when more rows may
    /// remain.
    /// </summary>
    private static readonly TimeSpan StartupReconciliationBatchYield = TimeSpan.FromMilliseconds(500);

    public AtlasStartupReconciliationService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        IAtlasHopRefinementPlanner hopRefinementPlanner,
        IAtlasMeasurementPlanner measurementPlanner,
        IAtlasGeoTriangulationTaskService geoTriangulationTasks,
        IAtlasPopPathTracePlanService pathTracePlanService,
        AtlasConfig atlasConfig,
        ILogger<AtlasStartupReconciliationService> logger)
    {
        _dbFactory = dbFactory;
        _contributorBestRtt = contributorBestRtt;
        _tracerouteStore = tracerouteStore;
        _hopDeviceCluster = hopDeviceCluster;
        _hopRefinementPlanner = hopRefinementPlanner;
        _measurementPlanner = measurementPlanner;
        _geoTriangulationTasks = geoTriangulationTasks;
        _pathTracePlanService = pathTracePlanService;
        _atlasConfig = atlasConfig;
        _logger = logger;
    }

    /// <summary>
    /// Progress reporter that discards every report. It is used only to build the completion
    /// payload when the caller passed no progress object.
    /// </summary>
    private sealed class NoOpReporter : ITaskProgressReporter
    {
        /// <summary>
        /// The reporter is stateless, so a single shared instance is enough.
        /// </summary>
        public static readonly NoOpReporter Instance = new();

        /// <summary>
        /// Returns an already completed task, so callers awaiting a report continue at once.
        /// </summary>
        public Task ReportProgressAsync(
            Guid taskId,
            string payloadJson,
            bool forceFlush = false,
            CancellationToken cancellationToken = default)
            => Task.CompletedTask;
    }

    /// <summary>
    /// Awaits each phase in turn, so a later phase sees the database state left by earlier ones.
    /// Cancellation or an exception stops the sequence and no payload is returned. The result is
    /// the string built by BuildCompletedPayload from the counters gathered below.
    /// </summary>
    public async Task<string> ReconcileAfterHostStartAsync(
        ITaskCycleProgress? progress = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Atlas startup reconcile: starting.");

        // The total is null at the start because the number of legacy plans is unknown until the
        // rebuild has run.
        await ReportPhaseIfPresentAsync(progress, "legacy_plan_rebuild", "Legacy measurement plan rebuild", 0, null, cancellationToken).ConfigureAwait(false);
        var legacyPlansRebuilt = await AtlasMeasurementPlanRefresh
            .RebuildUnsupportedLegacyPlansAsync(_measurementPlanner, _geoTriangulationTasks, _dbFactory, _logger, cancellationToken)
            .ConfigureAwait(false);
        if (legacyPlansRebuilt > 0)
        {
            _logger.LogInformation(
                "Atlas startup reconcile: rebuilt {Count} measurement plan(s) that used unsupported legacy JSON.",
                legacyPlansRebuilt);
        }

        // When some plans were rebuilt, processed and total are equal so the phase reads as
        // finished. When none were rebuilt, the total is left null instead of reporting 0 of 0.
        await ReportPhaseIfPresentAsync(progress, "legacy_plan_rebuild", "Legacy measurement plan rebuild", legacyPlansRebuilt, legacyPlansRebuilt > 0 ? legacyPlansRebuilt : null, cancellationToken, new Dictionary<string, int> { ["rebuilt"] = legacyPlansRebuilt }).ConfigureAwait(false);

        // Returns four zeros when the audit is disabled in config or its batch size is not
        // positive.
        var (diskAuditAudited, diskAuditCorrected, diskAuditReopened, diskAuditEnqueued) =
            await ReconcileStoredEstimatesOutsideBestProbeDiskAsync(progress, cancellationToken).ConfigureAwait(false);
        // The log line depends only on the audited count. Hops found inside the disk can still
        // raise the corrected count without raising audited, so corrections of that kind alone do
        // not produce this log.
        if (diskAuditAudited > 0)
        {
            _logger.LogInformation(
                "Atlas startup reconcile phase 0: audited {Audited} hop(s) outside best-probe RTT disk, corrected {Corrected} from stored samples, reopened {Reopened}, enqueued {Enqueued} hop geo task(s).",
                diskAuditAudited,
                diskAuditCorrected,
                diskAuditReopened,
                diskAuditEnqueued);
        }

        _logger.LogInformation("Atlas startup reconcile phase 1: starting.");
        // Counts Pending and InProgress hops so phase 1 progress can show a total. A count of zero
        // is reported as an unknown total rather than 0.
        var phase1Total = await CountStoredSampleRefinementHopsAsync(cancellationToken).ConfigureAwait(false);
        await ReportPhaseIfPresentAsync(progress, "stored_sample_refinement", "Phase 1: stored sample refinement", 0, phase1Total <= 0 ? null : phase1Total, cancellationToken).ConfigureAwait(false);
        // Stays null when there is no progress object, so the refinement loop has no callback to
        // invoke. The lambda captures phase1Total, which means every batch report uses the count
        // taken before refinement began.
        Func<int, int, int, CancellationToken, Task>? phase1Progress = progress == null
            ? null
            : async (evaluated, finalized, meshGateCompleted, ct) =>
                await progress.ReportPhaseAsync(
                        "stored_sample_refinement",
                        "Phase 1: stored sample refinement",
                        evaluated,
                        phase1Total <= 0 ? null : phase1Total,
                        "hops",
                        new Dictionary<string, int>
                        {
                            ["evaluated"] = evaluated,
                            ["finalized"] = finalized,
                            ["mesh_gate_completed"] = meshGateCompleted
                        },
                        ct)
                    .ConfigureAwait(false);
        // Runs refinement over all eligible hops in batches of StoredSampleBatchSize, calling
        // phase1Progress with running counts when it is set.
        var phase1 = await AtlasHopGeoRefinementRecovery.ApplyStoredSampleRefinementAllBatchesAsync(
            _dbFactory,
            _contributorBestRtt,
            _tracerouteStore,
            _hopDeviceCluster,
            _atlasConfig,
            StoredSampleBatchSize,
            _logger,
            cancellationToken,
            phase1Progress).ConfigureAwait(false);
        _logger.LogInformation(
            "Atlas startup reconcile phase 1: evaluated {Evaluated} hop(s), finalized {Finalized}, mesh-gate completed {MeshGateCompleted} from stored samples.",
            phase1.Evaluated,
            phase1.Finalized,
            phase1.MeshGateCompleted);

        // Re-registers mesh refinement probes for up to StoredSampleBatchSize pending or
        // in-progress hops, as they stand after phase 1.
        var (meshHopsRegistered, meshAgentsRefreshed) = await ReRegisterMeshProbesAsync(progress, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "Atlas startup reconcile phase 2: re-registered mesh refinement for {HopCount} hop(s), refreshed plans for {AgentCount} agent(s).",
            meshHopsRegistered,
            meshAgentsRefreshed);

        // These start at zero so the payload always contains the RIPE keys, even when the RIPE
        // block below is skipped.
        var promoted = 0;
        var dismissedStale = 0;
        var hopEnqueued = 0;
        // The promotion, dismissal and enqueue calls below run only when RIPE is configured.
        if (_atlasConfig.IsRipeConfigured)
        {
            await ReportPhaseIfPresentAsync(progress, "ripe_hop_geo", "RIPE hop geo reconciliation", 0, null, cancellationToken).ConfigureAwait(false);
            // Moves hops from in_progress to complete after an RIPE coordinate apply, as the log
            // text below describes. It returns the number of hops moved.
            promoted = await _geoTriangulationTasks
                .PromoteHopGeoRefinementAfterRipeCoordinateApplyAsync(cancellationToken)
                .ConfigureAwait(false);
            if (promoted > 0)
            {
                _logger.LogInformation(
                    "Atlas startup reconcile: promoted {Count} hop(s) from in_progress to complete after RIPE coordinate apply.",
                    promoted);
            }

            // Runs after promotion, so hops that were just promoted to complete can already have
            // their stale hop geo work dismissed in this call.
            dismissedStale = await _geoTriangulationTasks
                .DismissHopGeoWorkForRegisteredCompleteEstimatesAsync(cancellationToken)
                .ConfigureAwait(false);
            if (dismissedStale > 0)
            {
                _logger.LogInformation(
                    "Atlas startup reconcile: dismissed {Count} stale hop geo task(s) or measurement(s) for registered complete estimate(s).",
                    dismissedStale);
            }

            // Enqueues at most HopEnqueueBatchSize due pending hop measurements. It runs after the
            // dismissal step, so dismissed work is presumably not enqueued again.
            hopEnqueued = await _geoTriangulationTasks
                .EnqueueDuePendingHopMeasurementsAsync(HopEnqueueBatchSize, cancellationToken)
                .ConfigureAwait(false);
            if (hopEnqueued > 0)
            {
                _logger.LogInformation("Atlas startup reconcile phase 4: enqueued {Enqueued} hop geo task(s).", hopEnqueued);
            }

            // The processed count is the sum of the three RIPE results, and the total is unknown.
            await ReportPhaseIfPresentAsync(progress, "ripe_hop_geo", "RIPE hop geo reconciliation", promoted + dismissedStale + hopEnqueued, null, cancellationToken, new Dictionary<string, int>
            {
                ["promoted"] = promoted,
                ["dismissed_stale"] = dismissedStale,
                ["hop_enqueued"] = hopEnqueued
            }).ConfigureAwait(false);
        }

        // The final phase runs whether or not RIPE is configured.
        await ReportPhaseIfPresentAsync(progress, "path_trace_and_pop", "Path trace and PoP schedule", 0, null, cancellationToken).ConfigureAwait(false);
        // Returns the number of agents whose path trace plans were refreshed. That number becomes
        // both the logged count and the processed count.
        var pathPlans = await _pathTracePlanService
            .EnsurePopPairPathTracePlansAsync(cancellationToken)
            .ConfigureAwait(false);
        // Enqueues at most PopScheduleBatchSize due scheduled triangulation tasks. The count it
        // returns is not part of the payload.
        await _geoTriangulationTasks
            .EnqueueDueScheduledTriangulationTasksAsync(
                PopScheduleBatchSize,
                cancellationToken)
            .ConfigureAwait(false);
        _logger.LogInformation(
            "Atlas startup reconcile phase 5: refreshed path trace plans on {AgentCount} agent(s).",
            pathPlans);
        await ReportPhaseIfPresentAsync(progress, "path_trace_and_pop", "Path trace and PoP schedule", pathPlans, null, cancellationToken, new Dictionary<string, int>
        {
            ["path_plans_refreshed"] = pathPlans
        }).ConfigureAwait(false);

        // Flat counter map covering every phase. Keys for phases that were skipped keep the value
        // zero.
        var counters = new Dictionary<string, int>
        {
            ["legacy_plans_rebuilt"] = legacyPlansRebuilt,
            ["disk_audit_audited"] = diskAuditAudited,
            ["disk_audit_corrected"] = diskAuditCorrected,
            ["disk_audit_reopened"] = diskAuditReopened,
            ["disk_audit_enqueued"] = diskAuditEnqueued,
            ["stored_sample_evaluated"] = phase1.Evaluated,
            ["stored_sample_finalized"] = phase1.Finalized,
            ["stored_sample_mesh_gate_completed"] = phase1.MeshGateCompleted,
            ["mesh_hops_registered"] = meshHopsRegistered,
            ["mesh_agents_refreshed"] = meshAgentsRefreshed,
            ["ripe_promoted"] = promoted,
            ["ripe_dismissed_stale"] = dismissedStale,
            ["ripe_hop_enqueued"] = hopEnqueued,
            ["path_plans_refreshed"] = pathPlans
        };

        // Without a progress object, a TaskCycleProgress with an empty task id and the no-op
        // reporter builds the payload, so the returned string has the same shape whether or not
        // progress was supplied.
        return progress?.BuildCompletedPayload("path_trace_and_pop", "Startup reconcile complete", counters, "hops") ?? new TaskCycleProgress(Guid.Empty, NoOpReporter.Instance).BuildCompletedPayload("path_trace_and_pop", "Startup reconcile complete", counters, "hops");
    }

    /// <summary>
    /// Forwards to the shared reporting helper with the unit fixed to "hops", so every phase in
    /// this class reports in the same unit.
    /// </summary>
    private static Task ReportPhaseIfPresentAsync(
        ITaskCycleProgress? progress,
        string phaseKind,
        string phaseLabel,
        int processedCount,
        int? totalCount,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, int>? counters = null)
        => AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
            progress,
            phaseKind,
            phaseLabel,
            processedCount,
            totalCount,
            cancellationToken,
            "hops",
            counters);

    /// <summary>
    /// Counts tracked hop geo rows whose status is Pending or InProgress, reading without change
    /// tracking.
    /// </summary>
    private async Task<int> CountStoredSampleRefinementHopsAsync(CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending
                        || x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress)
            .Where(x => x.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
            .CountAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the same filters as the phase 0 batch query, minus the attempted-IP exclusion, so
    /// the total matches the set of hops eligible at the start. It returns zero when the audit is
    /// disabled.
    /// </summary>
    private async Task<int> CountPhase0EligibleHopsAsync(CancellationToken cancellationToken)
    {
        if (!_atlasConfig.StartupCompleteHopRttDiskAuditEnabled)
        {
            return 0;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => x.Latitude != null && x.Longitude != null)
            .Where(x => x.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete
                        || x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress
                        || x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending)
            .CountAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Phase 0 walks hops that have coordinates and a Complete, Pending or InProgress status,
    /// newest first, and checks each estimate against the best-probe RTT disk derived from its
    /// contributor samples. Hops inside the disk may still be reapplied or finalized. Hops outside
    /// the disk go through a chain of apply and finalize attempts. If the estimate is still outside
    /// the disk after that chain, the hop is reopened or promoted and then enqueued for
    /// retriangulation. The four counts returned are running totals across all batches.
    /// </summary>
    private async Task<(int Audited, int Corrected, int Reopened, int Enqueued)> ReconcileStoredEstimatesOutsideBestProbeDiskAsync(
        ITaskCycleProgress? progress,
        CancellationToken cancellationToken)
    {
        if (!_atlasConfig.StartupCompleteHopRttDiskAuditEnabled)
        {
            return (0, 0, 0, 0);
        }

        // This batch size comes from config and is independent of the class constants.
        var batchSize = _atlasConfig.StartupCompleteHopRttDiskAuditBatchSize;
        if (batchSize <= 0)
        {
            return (0, 0, 0, 0);
        }

        // The total is taken once, before any batch changes statuses, so processed can differ from
        // it by the end.
        var phaseTotal = await CountPhase0EligibleHopsAsync(cancellationToken).ConfigureAwait(false);
        await ReportPhaseIfPresentAsync(
            progress,
            "complete_hop_disk_audit",
            "Phase 0: complete hop RTT disk audit",
            0,
            phaseTotal <= 0 ? null : phaseTotal,
            cancellationToken).ConfigureAwait(false);

        var audited = 0;
        var corrected = 0;
        var reopened = 0;
        var enqueued = 0;
        // Every hop taken is recorded here, and later batch queries exclude these IPs. This
        // matters because the loop rewrites UpdatedAtUtc, the ordering key, which without the
        // exclusion could make processed hops reappear. The set is part of the query, so its size
        // grows by up to batchSize with each batch.
        var attemptedHopIps = new HashSet<string>(StringComparer.Ordinal);
        // Counts every hop taken, skipped ones included. It is reported as the processed count
        // after each batch.
        var processedLogged = 0;

        // Exits when a query returns no rows or returns fewer than batchSize rows.
        while (true)
        {
            List<AtlasTracerouteHopGeoEntity> batch;
            // One context per batch. The query below tracks its entities, so status and timestamp
            // changes made in the loop are written by the save at the end of the batch.
            await using (var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
            {
                // Ordering by UpdatedAtUtc descending handles the most recently updated hops
                // first.
                batch = await db.AtlasTracerouteHopGeos
                    .Where(x => x.Latitude != null && x.Longitude != null)
                    .Where(x => x.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
                    .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete
                                || x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending
                                || x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress)
                    .Where(x => !attemptedHopIps.Contains(x.HopIp))
                    .OrderByDescending(x => x.UpdatedAtUtc)
                    .Take(batchSize)
                    .ToListAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (batch.Count == 0)
                {
                    break;
                }

                // One timestamp is shared by every hop in the batch, for the refinement calls and
                // for the reopened hops' UpdatedAtUtc.
                var sweepAt = DateTime.UtcNow;
                foreach (var hop in batch)
                {
                    // When cancellation is requested partway through a batch, the throw leaves the
                    // batch before SaveChangesAsync is reached.
                    cancellationToken.ThrowIfCancellationRequested();
                    // The IP is recorded before any skip, so a hop without contributor rows or
                    // samples is not selected again in a later batch.
                    attemptedHopIps.Add(hop.HopIp);
                    processedLogged++;

                    // Binds the non-null coordinates for use below. The query already required
                    // both values, so this only narrows the nullable types.
                    if (hop.Latitude is not { } hopLat || hop.Longitude is not { } hopLon)
                    {
                        continue;
                    }

                    // A hop with no best-RTT contributor rows is skipped without being counted as
                    // audited.
                    var contributorRows = await _contributorBestRtt
                        .ListForHopTargetsAsync(
                            new List<string> { hop.HopIp },
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (contributorRows.Count == 0)
                    {
                        continue;
                    }

                    // Builds RTT samples from the contributor rows using this batch's context.
                    // When no samples come back, the hop is skipped uncounted.
                    var samples = await AtlasHopGeoContributorRttSampleBuilder
                        .BuildFromHopBestRttRowsAsync(
                            db,
                            contributorRows,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (samples.Count == 0)
                    {
                        continue;
                    }

                    // Estimates inside the disk are not counted as audited. They can still add to
                    // corrected, by up to two per hop: once for a mesh-only reapply and once for a
                    // finalize.
                    if (AtlasHopGeoCompleteEstimateDiskAudit.IsEstimateInsideBestProbeDisk(
                            hopLat,
                            hopLon,
                            samples))
                    {
                        // This first check passes a null estimate, so the ClickHouse triangulation
                        // below is computed only for hops that pass it.
                        if (AtlasHopDeviceGeoRules.NeedsUnifiedRttReapplyFromMeshOnlyComplete(
                                hop,
                                contributorRows,
                                null))
                        {
                            var triResult = await AtlasHopGeoClickHouseTriangulationRefinement
                                .ComputeHopEstimateFromClickHouseAsync(
                                    db,
                                    _contributorBestRtt,
                                    new List<string> { hop.HopIp },
                                    _atlasConfig,
                                    cancellationToken)
                                .ConfigureAwait(false);

                            // The same rule is checked again with the triangulated estimate, and
                            // the stored-sample reapply runs only when both checks agree.
                            if (AtlasHopDeviceGeoRules.NeedsUnifiedRttReapplyFromMeshOnlyComplete(
                                    hop,
                                    contributorRows,
                                    triResult.Estimate))
                            {
                                var reapply = await AtlasHopGeoClickHouseTriangulationRefinement
                                    .TryApplyStoredSampleRefinementAsync(
                                        db,
                                        _contributorBestRtt,
                                        _tracerouteStore,
                                        _hopDeviceCluster,
                                        hop,
                                        _atlasConfig,
                                        sourceAgentId: null,
                                        targetAgentId: null,
                                        sweepAt,
                                        cancellationToken,
                                        logger: _logger)
                                    .ConfigureAwait(false);
                                if (reapply.Applied)
                                {
                                    corrected++;
                                }
                            }
                        }

                        // Reads the status after any reapply, so a hop that the reapply made
                        // Complete is not finalized again.
                        if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending
                            || hop.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress)
                        {
                            var finalize = await AtlasHopGeoClickHouseTriangulationRefinement
                                .TryFinalizeFromStoredSamplesAtStartupAsync(
                                    db,
                                    _contributorBestRtt,
                                    _tracerouteStore,
                                    _hopDeviceCluster,
                                    hop,
                                    _atlasConfig,
                                    sourceAgentId: null,
                                    targetAgentId: null,
                                    sweepAt,
                                    cancellationToken,
                                    _logger)
                                .ConfigureAwait(false);
                            if (finalize.Applied)
                            {
                                corrected++;
                            }
                        }

                        // A hop inside the disk never reaches the reopen or enqueue steps below.
                        continue;
                    }

                    // Reaching this point means the stored estimate lies outside the best-probe
                    // disk.
                    audited++;

                    // Taken before any apply or finalize step can change the status. It decides
                    // later between reopening the hop and promoting it.
                    var wasComplete = hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete;
                    // Only used to log the disk. Nothing is logged when no disk can be derived
                    // from the samples, but the hop is still processed.
                    var outsideDisk = AtlasHopGeoCompleteEstimateDiskAudit.TryGetBestProbeDisk(samples);
                    if (outsideDisk is not null)
                    {
                        AtlasHopGeoTriangulationOperatorLog.CompleteEstimateOutsideBestProbeDisk(
                            _logger,
                            hop.HopIp,
                            hopLat,
                            hopLon,
                            outsideDisk.Latitude,
                            outsideDisk.Longitude,
                            outsideDisk.RttMs,
                            outsideDisk.RadiusKm);
                    }

                    // First repair attempt, aimed at estimates outside the disk. When it applies,
                    // the hop is finalized if needed. The hop is then done if it is Complete or
                    // its new coordinates lie inside the disk. Otherwise it falls through to the
                    // general stored-sample refinement.
                    var sampleApply = await AtlasHopGeoClickHouseTriangulationRefinement
                        .TryApplyWhenOutsideBestProbeDiskAsync(
                            db,
                            _contributorBestRtt,
                            _tracerouteStore,
                            _hopDeviceCluster,
                            hop,
                            _atlasConfig,
                            sourceAgentId: null,
                            targetAgentId: null,
                            sweepAt,
                            cancellationToken,
                            _logger)
                        .ConfigureAwait(false);

                    // A successful apply followed by a successful finalize adds two to corrected
                    // for the same hop.
                    if (sampleApply.Applied)
                    {
                        corrected++;
                        if (hop.RefinementStatusKind != AtlasHopRefinementStatusKind.Complete)
                        {
                            var finalizeAfterApply = await AtlasHopGeoClickHouseTriangulationRefinement
                                .TryFinalizeFromStoredSamplesAtStartupAsync(
                                    db,
                                    _contributorBestRtt,
                                    _tracerouteStore,
                                    _hopDeviceCluster,
                                    hop,
                                    _atlasConfig,
                                    sourceAgentId: null,
                                    targetAgentId: null,
                                    sweepAt,
                                    cancellationToken,
                                    _logger)
                                .ConfigureAwait(false);
                            if (finalizeAfterApply.Applied)
                            {
                                corrected++;
                            }
                        }

                        if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete
                            || (hop.Latitude is { } storedLat && hop.Longitude is { } storedLon
                                && AtlasHopGeoCompleteEstimateDiskAudit.IsEstimateInsideBestProbeDisk(
                                    storedLat,
                                    storedLon,
                                    samples)))
                        {
                            continue;
                        }
                    }

                    // Second attempt. It reuses sampleApply and repeats the same
                    // finalize-then-check pattern as the first.
                    sampleApply = await AtlasHopGeoClickHouseTriangulationRefinement
                        .TryApplyStoredSampleRefinementAsync(
                            db,
                            _contributorBestRtt,
                            _tracerouteStore,
                            _hopDeviceCluster,
                            hop,
                            _atlasConfig,
                            sourceAgentId: null,
                            targetAgentId: null,
                            sweepAt,
                            cancellationToken,
                            logger: _logger)
                        .ConfigureAwait(false);
                    if (sampleApply.Applied)
                    {
                        corrected++;
                        if (hop.RefinementStatusKind != AtlasHopRefinementStatusKind.Complete)
                        {
                            var finalizeAfterRefinement = await AtlasHopGeoClickHouseTriangulationRefinement
                                .TryFinalizeFromStoredSamplesAtStartupAsync(
                                    db,
                                    _contributorBestRtt,
                                    _tracerouteStore,
                                    _hopDeviceCluster,
                                    hop,
                                    _atlasConfig,
                                    sourceAgentId: null,
                                    targetAgentId: null,
                                    sweepAt,
                                    cancellationToken,
                                    _logger)
                                .ConfigureAwait(false);
                            if (finalizeAfterRefinement.Applied)
                            {
                                corrected++;
                            }
                        }

                        if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete
                            || (hop.Latitude is { } applyLat && hop.Longitude is { } applyLon
                                && AtlasHopGeoCompleteEstimateDiskAudit.IsEstimateInsideBestProbeDisk(
                                    applyLat,
                                    applyLon,
                                    samples)))
                        {
                            continue;
                        }
                    }

                    // Last finalize attempt for hops that are still not Complete. Success ends
                    // work on the hop whatever its coordinates are.
                    if (hop.RefinementStatusKind != AtlasHopRefinementStatusKind.Complete)
                    {
                        var finalizeRemaining = await AtlasHopGeoClickHouseTriangulationRefinement
                            .TryFinalizeFromStoredSamplesAtStartupAsync(
                                db,
                                _contributorBestRtt,
                                _tracerouteStore,
                                _hopDeviceCluster,
                                hop,
                                _atlasConfig,
                                sourceAgentId: null,
                                targetAgentId: null,
                                sweepAt,
                                cancellationToken,
                                _logger)
                            .ConfigureAwait(false);
                        if (finalizeRemaining.Applied)
                        {
                            corrected++;
                            continue;
                        }
                    }

                    // Checks the current coordinates, which earlier attempts may have changed even
                    // when no attempt reported Applied. No further action is taken once they are
                    // inside the disk.
                    if (hop.Latitude is { } currentLat && hop.Longitude is { } currentLon
                        && AtlasHopGeoCompleteEstimateDiskAudit.IsEstimateInsideBestProbeDisk(
                            currentLat,
                            currentLon,
                            samples))
                    {
                        continue;
                    }

                    // A hop that was Complete at the start is reopened to InProgress and counted
                    // as reopened, even when the enqueue below is then blocked.
                    if (wasComplete)
                    {
                        hop.RefinementStatusKind = AtlasHopRefinementStatusKind.InProgress;
                        hop.UpdatedAtUtc = sweepAt;
                        reopened++;

                        if (await AtlasHopDeviceGeoRules
                                .IsRipeHopGeoEnqueueBlockedAsync(
                                    db,
                                    _contributorBestRtt,
                                    hop,
                                    hop.HopIp,
                                    _atlasConfig,
                                    cancellationToken)
                                .ConfigureAwait(false))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Resolves where this hop's geo is written. A registered complete estimate
                        // on that target stops further work on the hop.
                        var geoTarget = await AtlasHopDeviceGeoRules
                            .ResolveGeoWriteTargetAsync(
                                db,
                                hop,
                                cancellationToken)
                            .ConfigureAwait(false);
                        if (AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(geoTarget))
                        {
                            continue;
                        }

                        if (await AtlasHopDeviceGeoRules
                                .IsRipeHopGeoEnqueueBlockedAsync(
                                    db,
                                    _contributorBestRtt,
                                    hop,
                                    hop.HopIp,
                                    _atlasConfig,
                                    cancellationToken)
                                .ConfigureAwait(false))
                        {
                            continue;
                        }

                        // Runs only after the registered-complete and RIPE-block checks have both
                        // let the hop through, and receives the same geo target that was resolved
                        // above.
                        AtlasHopDeviceGeoRules
                            .PromoteRefinementInProgressUnlessRegisteredComplete(
                                hop,
                                geoTarget,
                                sweepAt);
                    }

                    // Without RIPE configured, a reopened or promoted hop keeps its new status but
                    // is not enqueued.
                    if (_atlasConfig.IsRipeConfigured)
                    {
                        var enqueueOk = await _geoTriangulationTasks
                            .TryEnqueueHopRetriangulationForDiskAuditAsync(
                                hop.HopIp,
                                cancellationToken)
                            .ConfigureAwait(false);
                        if (enqueueOk)
                        {
                            enqueued++;
                        }
                    }
                }

                // One save per batch persists the status and timestamp changes made on this
                // batch's tracked entities.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            // Reports cumulative counts after each batch, with processed equal to the number of
            // hops taken so far.
            await ReportPhaseIfPresentAsync(
                progress,
                "complete_hop_disk_audit",
                "Phase 0: complete hop RTT disk audit",
                processedLogged,
                phaseTotal <= 0 ? null : phaseTotal,
                cancellationToken,
                new Dictionary<string, int>
                {
                    ["audited"] = audited,
                    ["corrected"] = corrected,
                    ["reopened"] = reopened,
                    ["enqueued"] = enqueued
                }).ConfigureAwait(false);

            // A short batch means no eligible rows remain, which saves one more query. For
            // example, with batchSize 50 and 120 eligible hops the batches are 50, 50 and 20, and
            // the loop stops after the third. With exactly 100 hops, a third query returns nothing
            // and the break at the top ends the loop.
            if (batch.Count < batchSize)
            {
                break;
            }

            // Honors cancellation during the pause, which throws rather than returning the partial
            // counts.
            await Task.Delay(StartupReconciliationBatchYield, cancellationToken).ConfigureAwait(false);
        }

        return (audited, corrected, reopened, enqueued);
    }

    /// <summary>
    /// Takes the newest StoredSampleBatchSize hop IPs that are Pending or InProgress and hands them
    /// to the shared mesh probe registration. It returns that routine's hop and agent counts.
    /// </summary>
    private async Task<(int HopsRegistered, int AgentsRefreshed)> ReRegisterMeshProbesAsync(
        ITaskCycleProgress? progress,
        CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Reads without change tracking and keeps only the IPs. At most 100 are taken, ordered by
        // UpdatedAtUtc descending, so older pending hops beyond that cap are not re-registered in
        // this run.
        var hopIps = await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending
                       || x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress)
            .Where(x => x.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
            .OrderByDescending(x => x.UpdatedAtUtc)
            .Select(x => x.HopIp)
            .Take(StoredSampleBatchSize)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // The total is the number of IPs selected, or unknown when none were selected.
        await ReportPhaseIfPresentAsync(progress, "mesh_probe_register", "Phase 2: mesh probe register", 0, hopIps.Count <= 0 ? null : hopIps.Count, cancellationToken).ConfigureAwait(false);
        var result = await AtlasHopGeoRefinementRecovery.RegisterMeshProbesForHopIpsAsync(
            _dbFactory,
            _hopRefinementPlanner,
            _measurementPlanner,
            _geoTriangulationTasks,
            hopIps,
            cancellationToken).ConfigureAwait(false);
        // The processed count is the number of hops actually registered, which can be less than
        // the number selected.
        await ReportPhaseIfPresentAsync(progress, "mesh_probe_register", "Phase 2: mesh probe register", result.HopsRegistered, hopIps.Count <= 0 ? null : hopIps.Count, cancellationToken, new Dictionary<string, int>
        {
            ["hops_registered"] = result.HopsRegistered,
            ["agents_refreshed"] = result.AgentsRefreshed
        }).ConfigureAwait(false);
        return (result.HopsRegistered, result.AgentsRefreshed);
    }

    /// <summary>
    /// Blocks the calling thread until the async reconcile finishes. It passes no progress object
    /// and does not return the payload string.
    /// </summary>
    public void ReconcileAfterHostStart(CancellationToken cancellationToken = default)
    {
        SyncOverAsync.Run(() => ReconcileAfterHostStartAsync(null, cancellationToken));
    }
}
