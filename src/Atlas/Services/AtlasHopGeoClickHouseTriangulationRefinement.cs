/*
 * Re-estimates a traceroute hop's location from stored per-contributor best-RTT rows keyed by the
 * hop IP. Three entry points each load those rows and apply their own gates. The live path gates
 * on best-probe spread, the startup path on refinement status, and the recovery path on whether
 * the current coordinates already sit inside the best-probe disk. All three then hand off to one
 * shared core. The core recomputes the estimate and constrains it with agent traceroutes,
 * optionally checking it against PoP RTT anchors. It then writes a provisional estimate onto the
 * resolved geo write target and propagates it across the hop's device cluster.
 */
using Microsoft.Extensions.Logging;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>Re-triangulates hop geo from ClickHouse-stored agent→hop probes.</summary>
internal static class AtlasHopGeoClickHouseTriangulationRefinement
{
    /// <summary>
    /// HasSufficientSamples is false only when no usable rows or samples exist, or when the startup
    /// path rejects the target's status. Applied is true only after the core has written an
    /// estimate and propagated it. The two Blocked flags name which gate stopped an otherwise
    /// sufficient refinement.
    /// </summary>
    internal sealed record StoredSampleRefinementResult(
        bool HasSufficientSamples,
        bool Applied,
        bool BlockedByPopRttBand = false,
        bool BlockedByBestProbeRttSpread = false);

    /// <summary>
    /// Estimate is null when there are no rows or no built samples. StoredSampleCount is the sum of
    /// SampleCountTotal over the best rows, not the number of samples that were built.
    /// </summary>
    internal sealed record HopStoredTriangulationResult(
        AtlasRttGeoEstimate? Estimate,
        int StoredSampleCount);

    /// <summary>
    /// Chains row lookup, sample building and the hop estimator, returning (null, 0) at the first
    /// empty stage. For example, two rows with SampleCountTotal 3 and 5 report 8, however many
    /// samples the builder produced.
    /// </summary>
    internal static async Task<HopStoredTriangulationResult> ComputeHopEstimateFromClickHouseAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IReadOnlyList<string> hopIps,
        AtlasConfig atlasConfig,
        CancellationToken cancellationToken)
    {
        // A null or empty IP list short-circuits before any service or database call.
        if (hopIps == null || hopIps.Count == 0)
            return new HopStoredTriangulationResult(null, 0);

        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows =
            await contributorBestRtt.ListForHopTargetsAsync(hopIps, cancellationToken).ConfigureAwait(false);
        if (bestRows.Count == 0)
            return new HopStoredTriangulationResult(null, 0);

        IReadOnlyList<AtlasRttTriangulationSample> samples =
            await AtlasHopGeoContributorRttSampleBuilder.BuildFromHopBestRttRowsAsync(db, bestRows, cancellationToken)
                .ConfigureAwait(false);
        if (samples.Count == 0)
            return new HopStoredTriangulationResult(null, 0);

        return new HopStoredTriangulationResult(
            AtlasRttTriangulationEstimator.ComputeHop(samples, atlasConfig),
            CountStoredHopRttSamples(bestRows));
    }

    /// <summary>
    /// Live refinement path, and the only entry point that can pass a PoP RTT trace context through
    /// to the core.
    /// </summary>
    internal static async Task<StoredSampleRefinementResult> TryApplyStoredSampleRefinementAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasTracerouteHopGeoEntity hop,
        AtlasConfig atlasConfig,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        DateTime utcNow,
        CancellationToken cancellationToken,
        AtlasHopGeoPopRttPathAnchors.HopTraceRttContext? popRttTraceContext = null,
        ILogger? logger = null)
    {
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows =
            await contributorBestRtt.ListForHopTargetsAsync([hop.HopIp], cancellationToken).ConfigureAwait(false);
        if (bestRows.Count == 0)
            return new StoredSampleRefinementResult(false, false);

        AtlasHopGeoBestProbeRttSpreadEvaluation spread =
            AtlasHopGeoBestProbeRttSpreadRipeGate.EvaluateFromBestRows(bestRows, atlasConfig);
        // A wide spread across contributor best RTTs is only acceptable when at least one stored
        // row is RIPE. Otherwise the result reports sufficient samples but not applied, so the
        // caller can tell this block apart from a lack of data.
        if (spread.RequiresRipe
            && !AtlasHopDeviceGeoRules.StoredSamplesIncludeRipe(bestRows))
        {
            if (logger is not null)
            {
                // The logged threshold comes from HopGeoBestProbeRttSpreadRequireRipeMs, alongside
                // the measured spread and probe count.
                AtlasHopGeoTriangulationOperatorLog.RipeEnqueueRequiredDueToBestProbeSpread(
                    logger,
                    hop.HopIp,
                    spread.SpreadMs,
                    atlasConfig.HopGeoBestProbeRttSpreadRequireRipeMs,
                    spread.ProbeCount);
            }

            return new StoredSampleRefinementResult(true, false, BlockedByBestProbeRttSpread: true);
        }

        if (logger is not null)
        {
            AtlasHopGeoTriangulationOperatorLog.MeshStoredSampleRefinementAttempt(logger, hop.HopIp);
        }

        // The core fetches the rows again itself, so the gate above only decides whether to
        // proceed.
        return await ApplyStoredEstimateCoreAsync(
            db,
            contributorBestRtt,
            tracerouteStore,
            hopDeviceCluster,
            hop,
            atlasConfig,
            sourceAgentId,
            targetAgentId,
            utcNow,
            cancellationToken,
            popRttTraceContext: popRttTraceContext,
            logger).ConfigureAwait(false);
    }

    /// <summary>
    /// Startup recovery: apply the stored mesh estimate for a hop whose geo write target is still pending or provisional.
    /// </summary>
    internal static async Task<StoredSampleRefinementResult> TryFinalizeFromStoredSamplesAtStartupAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasTracerouteHopGeoEntity hop,
        AtlasConfig atlasConfig,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        DateTime utcNow,
        CancellationToken cancellationToken,
        ILogger? logger = null)
    {
        // Status is read from the resolved write target rather than the hop, since the target is
        // what the core will overwrite.
        AtlasTracerouteHopGeoEntity target =
            await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
                .ConfigureAwait(false);
        // Only Pending or InProgress targets are eligible. Any other status returns (false, false)
        // even if stored rows exist.
        if (target.RefinementStatusKind is not (AtlasHopRefinementStatusKind.Pending
            or AtlasHopRefinementStatusKind.InProgress))
            return new StoredSampleRefinementResult(false, false);

        // A blocked mesh shortcut still counts as sufficient, so the caller sees "not applied"
        // rather than "no data".
        if (AtlasHopGeoRetriangulationRules.BlocksStoredSampleMeshShortcut(target))
            return new StoredSampleRefinementResult(true, false);

        if (target.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded)
            return new StoredSampleRefinementResult(true, false);

        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows =
            await contributorBestRtt.ListForHopTargetsAsync([hop.HopIp], cancellationToken).ConfigureAwait(false);
        if (bestRows.Count == 0)
            return new StoredSampleRefinementResult(false, false);

        // Same RIPE spread gate as the live path, but without the operator log line.
        if (AtlasHopGeoBestProbeRttSpreadRipeGate.EvaluateFromBestRows(bestRows, atlasConfig).RequiresRipe
            && !AtlasHopDeviceGeoRules.StoredSamplesIncludeRipe(bestRows))
        {
            return new StoredSampleRefinementResult(true, false, BlockedByBestProbeRttSpread: true);
        }

        return await ApplyStoredEstimateCoreAsync(
            db,
            contributorBestRtt,
            tracerouteStore,
            hopDeviceCluster,
            hop,
            atlasConfig,
            sourceAgentId,
            targetAgentId,
            utcNow,
            cancellationToken,
            popRttTraceContext: null,
            logger: logger).ConfigureAwait(false);
    }

    /// <summary>
    /// Startup / operator recovery: when the stored coordinates fall outside the best-probe disk of the agents
    /// that observed the hop, apply a ClickHouse mesh triangulation.
    /// </summary>
    internal static async Task<StoredSampleRefinementResult> TryApplyWhenOutsideBestProbeDiskAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasTracerouteHopGeoEntity hop,
        AtlasConfig atlasConfig,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        DateTime utcNow,
        CancellationToken cancellationToken,
        ILogger? logger = null)
    {
        // Prefers the hop's own coordinates and falls back to the write target's. If neither has
        // both values there is nothing to audit, so it returns (false, false).
        double storedLatitude;
        double storedLongitude;
        if (hop.Latitude is not null && hop.Longitude is not null)
        {
            storedLatitude = hop.Latitude.Value;
            storedLongitude = hop.Longitude.Value;
        }
        else
        {
            AtlasTracerouteHopGeoEntity target =
                await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
                    .ConfigureAwait(false);
            if (target.Latitude is null || target.Longitude is null)
                return new StoredSampleRefinementResult(false, false);
            storedLatitude = target.Latitude.Value;
            storedLongitude = target.Longitude.Value;
        }

        // The hop is checked against the same rows and samples that the core later re-reads and
        // rebuilds.
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows =
            await contributorBestRtt.ListForHopTargetsAsync([hop.HopIp], cancellationToken).ConfigureAwait(false);
        if (bestRows.Count == 0)
            return new StoredSampleRefinementResult(false, false);

        IReadOnlyList<AtlasRttTriangulationSample> samples =
            await AtlasHopGeoContributorRttSampleBuilder.BuildFromHopBestRttRowsAsync(db, bestRows, cancellationToken)
                .ConfigureAwait(false);
        if (samples.Count == 0)
            return new StoredSampleRefinementResult(false, false);

        // Coordinates already inside the best-probe disk need no correction, so the result is
        // sufficient but not applied.
        if (AtlasHopGeoCompleteEstimateDiskAudit.IsEstimateInsideBestProbeDisk(
                storedLatitude,
                storedLongitude,
                samples))
        {
            return new StoredSampleRefinementResult(true, false);
        }

        // These gates look at the hop itself, not the write target. The core repeats them on the
        // hop before writing.
        if (AtlasHopGeoRetriangulationRules.BlocksStoredSampleMeshShortcut(hop))
            return new StoredSampleRefinementResult(true, false);

        if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded)
            return new StoredSampleRefinementResult(true, false);

        if (logger is not null)
        {
            AtlasHopGeoTriangulationOperatorLog.MeshStoredSampleRefinementAttempt(logger, hop.HopIp);
        }

        // Passing the prior coordinates changes the core's behaviour in two ways. It disables the
        // 10 km no-op check, and it logs a debug line when the estimate is not completed.
        return await ApplyStoredEstimateCoreAsync(
            db,
            contributorBestRtt,
            tracerouteStore,
            hopDeviceCluster,
            hop,
            atlasConfig,
            sourceAgentId,
            targetAgentId,
            utcNow,
            cancellationToken,
            popRttTraceContext: null,
            logger: logger,
            priorLatitudeForLog: storedLatitude,
            priorLongitudeForLog: storedLongitude).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared write path for all three entry points. It recomputes the estimate, re-checks the
    /// mesh-shortcut and NotNeeded gates, and constrains the result by agent traces plus optional
    /// PoP anchors. It then skips near-identical completed locations, applies the estimate and
    /// propagates it to the device cluster.
    /// </summary>
    private static async Task<StoredSampleRefinementResult> ApplyStoredEstimateCoreAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasTracerouteHopGeoEntity hop,
        AtlasConfig atlasConfig,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        DateTime utcNow,
        CancellationToken cancellationToken,
        AtlasHopGeoPopRttPathAnchors.HopTraceRttContext? popRttTraceContext,
        ILogger? logger,
        double? priorLatitudeForLog = null,
        double? priorLongitudeForLog = null)
    {
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows =
            await contributorBestRtt.ListForHopTargetsAsync([hop.HopIp], cancellationToken).ConfigureAwait(false);
        // A null estimate means no rows or no samples, reported as insufficient.
        HopStoredTriangulationResult storedRefinement =
            await ComputeHopEstimateFromClickHouseAsync(
                db,
                contributorBestRtt,
                [hop.HopIp],
                atlasConfig,
                cancellationToken).ConfigureAwait(false);
        AtlasRttGeoEstimate? estimate = storedRefinement.Estimate;
        if (estimate is null)
            return new StoredSampleRefinementResult(false, false);

        // These gates are repeated here so that every caller is covered, including the live path,
        // which never checks them itself.
        if (AtlasHopGeoRetriangulationRules.BlocksStoredSampleMeshShortcut(hop))
            return new StoredSampleRefinementResult(true, false);

        if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded)
            return new StoredSampleRefinementResult(true, false);

        (double Latitude, double Longitude, double GeoRadiusKm)? constrained =
            await AtlasHopGeoPathContextHelper.ConstrainEstimateFromAgentTracesAsync(
                db,
                tracerouteStore,
                hop.HopIp,
                sourceAgentId,
                targetAgentId,
                estimate.Latitude,
                estimate.Longitude,
                estimate.GeoRadiusKm,
                atlasConfig.RipeHopGeoRttPhysicsSlackFactor,
                atlasConfig.RipeHopGeoRttPhysicsEnabled,
                cancellationToken).ConfigureAwait(false);
        // No constrained position means the trace-based constraint rejected the estimate. Samples
        // existed, so it reports sufficient but not applied.
        if (!constrained.HasValue)
            return new StoredSampleRefinementResult(true, false);

        // PoP anchors are only consulted when RTT physics is enabled and a trace context was
        // supplied, which only the live path can do.
        if (atlasConfig.RipeHopGeoRttPhysicsEnabled
            && popRttTraceContext is not null
            && await AtlasHopGeoPopRttPathAnchors.StoredEstimateViolatesPopAnchorsAsync(
                    db,
                    constrained.Value.Latitude,
                    constrained.Value.Longitude,
                    sourceAgentId,
                    targetAgentId,
                    popRttTraceContext,
                    cancellationToken)
                .ConfigureAwait(false))
        {
            return new StoredSampleRefinementResult(true, false, BlockedByPopRttBand: true);
        }

        // The stored sample count is set on the hop before the write target is resolved and is
        // later handed to the apply step.
        hop.SampleCount = storedRefinement.StoredSampleCount;
        var applyTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
            .ConfigureAwait(false);
        // Prior status and coordinates are captured before the apply call, because the log calls
        // afterwards read applyTarget's coordinates as the new position. Caller-supplied prior
        // coordinates win over the target's.
        AtlasHopRefinementStatusKind priorRefinement = applyTarget.RefinementStatusKind;
        double? priorLat = priorLatitudeForLog ?? applyTarget.Latitude;
        double? priorLon = priorLongitudeForLog ?? applyTarget.Longitude;

        // On the default path, an already Complete target whose new point lies within 10 km
        // returns without writing. For example, a shift of 8 km returns (true, false), while 12 km
        // proceeds to apply.
        if (priorRefinement == AtlasHopRefinementStatusKind.Complete
            && priorLat is { } priorLatitude
            && priorLon is { } priorLongitude
            && priorLatitudeForLog is null
            && priorLongitudeForLog is null)
        {
            if (AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                    priorLatitude,
                    priorLongitude,
                    constrained.Value.Latitude,
                    constrained.Value.Longitude) <= 10d)
                return new StoredSampleRefinementResult(true, false);
        }

        // The constrained tuple supplies latitude, longitude and radius. The country code comes
        // from the unconstrained estimate.
        AtlasHopMeshGeoEstimateApply.ApplyResult applied =
            AtlasHopMeshGeoEstimateApply.ApplyProvisionalEstimate(
                applyTarget,
                constrained.Value,
                estimate.InferredCountryCode,
                hop.SampleCount,
                utcNow,
                true);

        if (logger is not null)
        {
            if (applied.Completed)
            {
                // The Completed log is suppressed for moves of 5 km or less from a Complete prior.
                // On the default path such moves already returned at the 10 km check, so this
                // suppression only takes effect on the disk-audit path.
                if (!(priorRefinement == AtlasHopRefinementStatusKind.Complete
                      && priorLat is { } priorCompletedLatitude
                      && priorLon is { } priorCompletedLongitude
                      && AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                          priorCompletedLatitude,
                          priorCompletedLongitude,
                          constrained.Value.Latitude,
                          constrained.Value.Longitude) <= 5d))
                {
                    AtlasHopGeoTriangulationOperatorLog.Completed(
                        logger,
                        hop.HopIp,
                        applyTarget.Latitude!.Value,
                        applyTarget.Longitude!.Value,
                        applied.InferredCountryCode,
                        applyTarget.GeoRadiusKm!.Value);
                }
            }
            else if (priorLatitudeForLog is double priorLatLog
                     && priorLongitudeForLog is double priorLonLog)
            {
                // The debug line is only written on the disk-audit path when the apply did not
                // complete.
                logger.LogDebug(
                    "Atlas hop geo disk-audit provisional estimate for {HopIp}: {Latitude:F4}, {Longitude:F4} (radius {RadiusKm:F0} km).",
                    hop.HopIp,
                    applyTarget.Latitude!.Value,
                    applyTarget.Longitude!.Value,
                    applyTarget.GeoRadiusKm!.Value);
            }
        }
        // Propagation runs on every apply, completed or provisional, whether or not a logger was
        // given.
        await hopDeviceCluster.PropagateCanonicalGeoAsync(
                db,
                applyTarget.Id,
                cancellationToken)
            .ConfigureAwait(false);

        return new StoredSampleRefinementResult(true, true);
    }

    /// <summary>
    /// Adds up SampleCountTotal across rows and returns 0 for an empty list.
    /// </summary>
    private static int CountStoredHopRttSamples(
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows)
    {
        var sum = 0;
        foreach (var row in bestRows)
            sum += row.SampleCountTotal;
        return sum;
    }
}
