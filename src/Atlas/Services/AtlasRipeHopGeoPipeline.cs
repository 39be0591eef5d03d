/*
 * Runs the RIPE Atlas ping workflow for one traceroute hop and stores its results.
 * RunDiscoveryAndRefinementAsync finds the hop row, can mark it in progress, picks the refinement
 * scope and then hands off to the measurement workflow. It passes along a phase saver that stores
 * each batch of probe samples as it arrives. After each stored batch, the saver recomputes hop
 * coordinates from the stored samples. PersistHopProbeSamplesAsync does the same store-then-apply
 * steps for a finished result tied to a measurement job. Every database write in the phase saver
 * uses its own short-lived context from the factory.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Shared orchestration for one hop’s RIPE Atlas ping measurement: progress checkpoints,
/// discovery → refinement phases, mid-measurement triangulation sample persistence, and final coordinate apply.
/// </summary>
internal sealed class AtlasRipeHopGeoPipeline
{
    /// <summary>
    /// The instance keeps no mutable state of its own. These collaborators are passed straight into
    /// the static helpers and the workflow, so they are shared by every call and every phase saver.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly AtlasConfig _atlasConfig;
    private readonly IRipeAtlasMeasurementClient _measurementClient;
    private readonly IAtlasRipeProbeCatalogCache _probeCatalogCache;
    private readonly IAtlasTracerouteStoreService _tracerouteStore;
    private readonly IAtlasGeoReferenceMutationService _geoReferenceMutation;
    private readonly IAtlasTriangulationRttSampleStore _triangulationRttSampleStore;
    private readonly IAtlasTriangulationContributorBestRttService _contributorBestRtt;
    private readonly IAtlasHopDeviceClusterService _hopDeviceCluster;
    private readonly AtlasHopRefinementPlanOverlayStore _hopRefinementOverlay;
    private readonly ILogger _logger;

    public AtlasRipeHopGeoPipeline(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        AtlasConfig atlasConfig,
        IRipeAtlasMeasurementClient measurementClient,
        IAtlasRipeProbeCatalogCache probeCatalogCache,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasGeoReferenceMutationService geoReferenceMutation,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasHopRefinementPlanOverlayStore hopRefinementOverlay,
        ILogger logger)
    {
        _dbFactory = dbFactory;
        _atlasConfig = atlasConfig;
        _measurementClient = measurementClient;
        _probeCatalogCache = probeCatalogCache;
        _tracerouteStore = tracerouteStore;
        _geoReferenceMutation = geoReferenceMutation;
        _triangulationRttSampleStore = triangulationRttSampleStore;
        _contributorBestRtt = contributorBestRtt;
        _hopDeviceCluster = hopDeviceCluster;
        _hopRefinementOverlay = hopRefinementOverlay;
        _logger = logger;
    }

    /// <summary>
    /// Static, so callers can build poll options from config alone, without creating a pipeline.
    /// </summary>
    internal static RipeAtlasMeasurementPollOptions BuildPollOptions(AtlasConfig config) =>
        AtlasRipeMeasurementPollOptionsBuilder.Build(config);

    internal static async Task<AtlasTracerouteHopGeoEntity?> ResolveWorkflowHopAsync(
        AlreLioDbContext db,
        Guid? hopGeoId,
        string targetIpv4,
        CancellationToken cancellationToken)
    {
        // The id lookup runs first when an id is supplied. If it finds nothing, or no id is given,
        // the hop is matched by HopIp instead. For example, a stale id with a known target IP
        // still finds the row by IP. The method returns null only when both lookups fail.
        AtlasTracerouteHopGeoEntity? hop = hopGeoId is { } id
            ? await db.AtlasTracerouteHopGeos.FirstOrDefaultAsync(x => x.Id == id, cancellationToken).ConfigureAwait(false)
            : null;
        hop ??= await db.AtlasTracerouteHopGeos.FirstOrDefaultAsync(x => x.HopIp == targetIpv4, cancellationToken)
            .ConfigureAwait(false);
        return hop;
    }

    internal async Task<RefinementScope> ResolveRefinementScopeAsync(
        AlreLioDbContext db,
        AtlasTracerouteHopGeoEntity? workflowHop,
        string targetIpv4,
        CancellationToken cancellationToken)
    {
        // Without a hop row there is nothing to base a search area on. Discovery then runs in its
        // default mode: no area and no forced worldwide search.
        if (workflowHop is null)
        {
            return new RefinementScope(null, false);
        }

        AtlasRipeHopGeoSearchArea? refinementSearchArea = await AtlasRipeHopGeoSearchArea.ResolveForHopGeoWorkflowAsync(
                db,
                _contributorBestRtt,
                workflowHop,
                targetIpv4,
                _atlasConfig,
                cancellationToken)
            .ConfigureAwait(false);

        // The spread gate decides from the target's stored best-RTT rows whether probe RTTs
        // disagree enough to require a worldwide discovery.
        var forceWorldwideDiscovery = await AtlasHopGeoBestProbeRttSpreadRipeGate.RequiresWorldwideDiscoveryAsync(
                _contributorBestRtt,
                targetIpv4,
                _atlasConfig,
                cancellationToken)
            .ConfigureAwait(false);

        // A resolved search area always wins over the spread gate, so a forced worldwide search
        // only happens when no area could be resolved.
        if (refinementSearchArea is not null)
        {
            forceWorldwideDiscovery = false;
        }

        if (forceWorldwideDiscovery)
        {
            // The best rows are fetched again here only to compute the spread for the operator log
            // line. The decision itself was already made above.
            AtlasHopGeoBestProbeRttSpreadEvaluation spread =
                AtlasHopGeoBestProbeRttSpreadRipeGate.EvaluateFromBestRows(
                    await _contributorBestRtt.ListForHopTargetsAsync(
                        new[] { targetIpv4 },
                        cancellationToken).ConfigureAwait(false),
                    _atlasConfig);

            AtlasHopGeoTriangulationOperatorLog.RipeSearchAreaRequiresWorldwideDiscovery(
                _logger,
                targetIpv4,
                spread.SpreadMs,
                _atlasConfig.HopGeoBestProbeRttSpreadRequireRipeMs);
        }

        return new RefinementScope(refinementSearchArea, forceWorldwideDiscovery);
    }

    /// <summary>
    /// Carries the two discovery inputs together. ForceWorldwideDiscovery is never true while
    /// RefinementSearchArea is set.
    /// </summary>
    internal sealed record RefinementScope(
        AtlasRipeHopGeoSearchArea? RefinementSearchArea,
        bool ForceWorldwideDiscovery);

    /// <summary>
    /// Builds a phase sample saver that persists RIPE ping rows as they arrive,
    /// without waiting for discovery or refinement polls to finish.
    /// </summary>
    internal AtlasRipeHopGeoWorkflowPhaseSampleSaver CreatePhaseSampleSaver(
        Guid measurementId,
        Guid? hopGeoId,
        string targetIpv4,
        RipeAtlasCredentials? credentials,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        Action<AtlasRipeTriangulationSamplePersistence.PersistHopProbeSamplesResult>? onPersisted = null)
    {
        // Each call creates and disposes its own DbContext, so phase saves do not share tracking
        // state with the caller's context. The hop is looked up again on every call, because the
        // row may appear or change between phases.
        return async (mergedSamples, _, ct) =>
        {
            await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            AtlasTracerouteHopGeoEntity? hopGeo = await ResolveWorkflowHopAsync(db, hopGeoId, targetIpv4, ct)
                .ConfigureAwait(false);

            // When no hop row exists, the samples are still stored under the target IP and the
            // caller-supplied hop id (which may be null).
            AtlasRipeTriangulationSamplePersistence.PersistHopProbeSamplesResult save =
                await AtlasRipeTriangulationSamplePersistence.PersistHopProbeSamplesAsync(
                        db,
                        _geoReferenceMutation,
                        _triangulationRttSampleStore,
                        _contributorBestRtt,
                        hopGeo?.HopIp ?? targetIpv4,
                        hopGeo?.Id ?? hopGeoId,
                        measurementId,
                        mergedSamples,
                        _probeCatalogCache,
                        credentials,
                        _logger,
                        ct)
                    .ConfigureAwait(false);

            // The callback sees the persistence result before coordinates are applied. A failure
            // in the coordinate step below therefore does not stop the callback.
            onPersisted?.Invoke(save);

            // Coordinates can only be applied to an existing hop row. Persisted samples without a
            // row are kept for later.
            if (hopGeo is not null)
            {
                try
                {
                    await AtlasHopGeoRipeStoredSampleCoordinateApply.TryApplyAsync(
                            db,
                            _contributorBestRtt,
                            _tracerouteStore,
                            _hopDeviceCluster,
                            hopGeo,
                            _atlasConfig,
                            sourceAgentId,
                            targetAgentId,
                            _hopRefinementOverlay,
                            _logger,
                            ct)
                        .ConfigureAwait(false);
                }
                catch (Exception) when (!ct.IsCancellationRequested)
                {
                    // Coordinate failures during a measurement are logged and swallowed so that
                    // polling keeps going. When cancellation was requested, the filter does not
                    // match and the exception propagates. Errors from the persistence call above
                    // are not caught here.
                    _logger.LogWarning(
                        "RIPE Atlas hop geo could not update coordinates from stored samples during measurement for {TargetIpv4}.",
                        targetIpv4);
                }
            }
        };
    }

    /// <summary>
    /// Runs discovery, then refinement, persisting samples per phase.
    /// </summary>
    internal async Task<RipeAtlasPingMeasurementResult> RunDiscoveryAndRefinementAsync(
        AlreLioDbContext db,
        Guid measurementId,
        string targetIpv4,
        Guid? hopGeoId,
        RipeAtlasCredentials credentials,
        RipeAtlasMeasurementPollOptions pollOptions,
        AtlasRipeHopGeoWorkflowResume resume,
        AtlasRipeHopGeoWorkflowProgressSaver saveProgressAsync,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        bool markHopInProgress,
        CancellationToken cancellationToken)
    {
        // Uses the caller's context, unlike the phase saver, so these reads and the in-progress
        // mark share the caller's unit of work.
        AtlasTracerouteHopGeoEntity? workflowHop =
            await ResolveWorkflowHopAsync(db, hopGeoId, targetIpv4, cancellationToken).ConfigureAwait(false);

        // The in-progress mark is skipped when no hop row was found. It receives the original
        // hopGeoId and target IP rather than the resolved row.
        if (markHopInProgress && workflowHop is not null)
        {
            await AtlasHopDeviceGeoRules.MarkHopInProgressIfPendingAsync(
                    db,
                    targetIpv4,
                    hopGeoId,
                    DateTime.UtcNow,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Scope is fixed once, before discovery starts, and does not change between phases.
        RefinementScope scope = await ResolveRefinementScopeAsync(db, workflowHop, targetIpv4, cancellationToken)
            .ConfigureAwait(false);

        // No callback is needed here. Per-phase results are only stored, and the measurement
        // result comes back from the workflow call.
        AtlasRipeHopGeoWorkflowPhaseSampleSaver phaseSaver = CreatePhaseSampleSaver(
            measurementId,
            hopGeoId,
            targetIpv4,
            credentials,
            sourceAgentId,
            targetAgentId,
            onPersisted: null);

        // The workflow drives polling, resume and progress checkpoints. It calls phaseSaver with
        // merged samples during discovery and refinement.
        return await AtlasRipeHopGeoMeasurementWorkflow.RunDiscoveryAndRefinementAsync(
                _measurementClient,
                _probeCatalogCache,
                credentials,
                targetIpv4,
                AtlasRipeHopGeoMeasurementWorkflow.BuildOptions(_atlasConfig),
                pollOptions,
                resume,
                saveProgressAsync,
                phaseSaver,
                scope.RefinementSearchArea,
                scope.ForceWorldwideDiscovery,
                _logger,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Persists triangulation probe rows for a ping result and, when requested, updates
    /// hop geo coordinates from the stored samples.
    /// </summary>
    internal async Task PersistHopProbeSamplesAsync(
        AlreLioDbContext db,
        AtlasRipeMeasurementEntity job,
        Guid? hopGeoId,
        RipeAtlasPingMeasurementResult result,
        bool applyCoordinates,
        CancellationToken cancellationToken)
    {
        // The hop is resolved by the result's target IP, not by a separate argument, so the lookup
        // key matches the measured address.
        AtlasTracerouteHopGeoEntity? hopGeo = await ResolveWorkflowHopAsync(
            db,
            hopGeoId,
            result.TargetIpv4,
            cancellationToken).ConfigureAwait(false);

        // The job's Id is used as the measurement id for the samples. Credentials are built from
        // config only when RIPE is configured; otherwise null is passed.
        await AtlasRipeTriangulationSamplePersistence.PersistHopProbeSamplesAsync(
                db,
                _geoReferenceMutation,
                _triangulationRttSampleStore,
                _contributorBestRtt,
                hopGeo?.HopIp ?? result.TargetIpv4,
                hopGeo?.Id ?? hopGeoId,
                job.Id,
                result.Samples,
                _probeCatalogCache,
                _atlasConfig.IsRipeConfigured
                    ? new RipeAtlasCredentials(_atlasConfig.ResolveRipeApiKey())
                    : null,
                _logger,
                cancellationToken)
            .ConfigureAwait(false);

        // Coordinates are applied only when the caller asks and a hop row exists. The job's agent
        // is passed as the source agent and no target agent is given.
        if (applyCoordinates && hopGeo is not null)
        {
            try
            {
                await AtlasHopGeoRipeStoredSampleCoordinateApply.TryApplyAsync(
                        db,
                        _contributorBestRtt,
                        _tracerouteStore,
                        _hopDeviceCluster,
                        hopGeo,
                        _atlasConfig,
                        job.IdAgent,
                        null,
                        _hopRefinementOverlay,
                        _logger,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                // Same policy as the phase saver: failures are logged unless cancellation was
                // requested, and the samples stored above are not rolled back by this method.
                _logger.LogWarning(
                    "RIPE Atlas hop geo could not update coordinates from stored samples during measurement for {TargetIpv4}.",
                    result.TargetIpv4);
            }
        }
    }
}
