/*
 * Picks out stored hop geolocation rows that need retriangulation, and applies a fresh
 * stored-sample triangulation estimate to one hop. The apply path first computes an estimate for
 * the hop's IP. It skips small moves of an already-complete location, narrows the estimate against
 * the source and target agents' traces, and requires a path-context check to accept it. Only then
 * does it write coordinates, radius, status, sample count and timestamps and save. After saving it
 * can propagate the location to the hop's device cluster and log completion, and every outcome
 * returns the computed refinement.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Contracts;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

internal static class AtlasHopGeoRetriangulationRules
{
    /// <summary>Stored-sample triangulation rows that still lack coordinates should be retriangulated.</summary>
    internal static bool NeedsRetriangulation(AtlasTracerouteHopGeoEntity hop)
    {
        if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete)
        {
            // A Complete row needs retriangulation when either coordinate is missing, so latitude
            // set with longitude null returns true.
            return !hop.Latitude.HasValue || !hop.Longitude.HasValue;
        }

        return false;
    }

    /// <summary>
    /// Unlike NeedsRetriangulation, this requires both coordinates to be absent, so a Complete row
    /// missing only one coordinate is not blocked.
    /// </summary>
    internal static bool BlocksStoredSampleApplyWithoutPathContext(AtlasTracerouteHopGeoEntity hop) =>
        hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete &&
        (!hop.Latitude.HasValue && !hop.Longitude.HasValue);

    /// <summary>
    /// Uses the same test as the path-context block above, applied to the mesh shortcut instead.
    /// </summary>
    internal static bool BlocksStoredSampleMeshShortcut(AtlasTracerouteHopGeoEntity hop) =>
        hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete &&
        (!hop.Latitude.HasValue && !hop.Longitude.HasValue);
}

internal static class AtlasHopGeoRipeStoredSampleCoordinateApply
{
    /// <summary>
    /// Applied says whether the hop was written, and StoredRefinement comes back on every path,
    /// including each rejection.
    /// </summary>
    internal sealed record ApplyResult(bool Applied, AtlasHopGeoClickHouseTriangulationRefinement.HopStoredTriangulationResult StoredRefinement);

    /// <returns><see langword="true"/> when this entity was written and the caller should notify UI clients.</returns>
    internal static async Task<ApplyResult> TryApplyAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasHopDeviceClusterService? hopDeviceCluster,
        AtlasTracerouteHopGeoEntity hop,
        AtlasConfig atlasConfig,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        AtlasHopRefinementPlanOverlayStore? hopRefinementOverlay,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(hop);
        if (logger is not null)
        {
            AtlasHopGeoTriangulationOperatorLog.RipeRefineStarted(logger, hop.HopIp);
        }

        // The estimate is computed for a one-element IP list holding only this hop.
        var storedRefinement =
            await AtlasHopGeoClickHouseTriangulationRefinement.ComputeHopEstimateFromClickHouseAsync(
                    db,
                    contributorBestRtt,
                    [hop.HopIp],
                    atlasConfig,
                    cancellationToken)
                .ConfigureAwait(false);
        // NotNeeded hops are never written even when an estimate exists, but the estimate is still
        // computed first so the caller receives it.
        if (storedRefinement.Estimate is null ||
            hop.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded)
        {
            return new ApplyResult(Applied: false, storedRefinement);
        }

        // This is captured before any field changes because the status chosen below depends on the
        // state before the apply.
        var wasRegisteredComplete = AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(hop);
        // This check applies only when the hop was registered complete and has both coordinates.
        // For example, a move of 8 km returns unapplied, while 12 km continues to the path checks.
        if (wasRegisteredComplete && hop.Latitude is { } prevLat && hop.Longitude is { } prevLon)
        {
            var movementKm = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                prevLat,
                prevLon,
                storedRefinement.Estimate.Latitude,
                storedRefinement.Estimate.Longitude);
            // Sub-10 km movement is just noise; no need to bump UpdatedAtUtc.
            if (movementKm <= 10d)
            {
                return new ApplyResult(Applied: false, storedRefinement);
            }
        }

        // The estimate's radius and the physics slack factor shape the constraint, and a null
        // result means nothing is written.
        var constrained =
            await AtlasHopGeoPathContextHelper
                .ConstrainEstimateFromAgentTracesAsync(
                    db,
                    tracerouteStore,
                    hop.HopIp,
                    sourceAgentId,
                    targetAgentId,
                    storedRefinement.Estimate.Latitude,
                    storedRefinement.Estimate.Longitude,
                    storedRefinement.Estimate.GeoRadiusKm,
                    atlasConfig.RipeHopGeoRttPhysicsSlackFactor,
                    atlasConfig.RipeHopGeoRttPhysicsEnabled,
                    cancellationToken)
                .ConfigureAwait(false);
        if (constrained is null)
        {
            return new ApplyResult(Applied: false, storedRefinement);
        }

        var inferredCountry = storedRefinement.Estimate.InferredCountryCode;
        // The acceptance check tests the constrained point, not the raw estimate, against the
        // inferred country and the configured maximum context jump.
        var pathAccepted =
            await AtlasHopGeoPathContextHelper.AcceptsEstimateFromAgentTracesAsync(
                    db,
                    tracerouteStore,
                    hop.HopIp,
                    sourceAgentId,
                    targetAgentId,
                    constrained.Value.Latitude,
                    constrained.Value.Longitude,
                    inferredCountry,
                    atlasConfig.RipeHopGeoMaxContextJumpKm,
                    atlasConfig.RipeHopGeoRttPhysicsSlackFactor,
                    atlasConfig.RipeHopGeoRttPhysicsEnabled,
                    cancellationToken)
                .ConfigureAwait(false);
        if (!pathAccepted)
        {
            return new ApplyResult(Applied: false, storedRefinement);
        }

        hop.Latitude = constrained.Value.Latitude;
        hop.Longitude = constrained.Value.Longitude;
        hop.GeoRadiusKm = constrained.Value.RadiusKm;
        // A hop that was already complete stays Complete; otherwise the device geo rules choose
        // the status, using the refinement overlay if one is given.
        hop.RefinementStatusKind = wasRegisteredComplete
            ? AtlasHopRefinementStatusKind.Complete
            : AtlasHopDeviceGeoRules.ResolveRefinementStatusAfterRipeCoordinateApply(hop, hopRefinementOverlay);
        hop.SampleCount = storedRefinement.StoredSampleCount;
        hop.ResolvedAtUtc = DateTime.UtcNow;
        hop.UpdatedAtUtc = DateTime.UtcNow;
        // The entity is saved before cluster propagation, which is then handed the same context.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        if (hopDeviceCluster is not null)
        {
            // The hop's own id is used when it has no canonical hop.
            var canonicalHopId = hop.IdCanonicalTracerouteHopGeo ?? hop.Id;
            await hopDeviceCluster.PropagateCanonicalGeoAsync(db, canonicalHopId, cancellationToken).ConfigureAwait(false);
        }

        // Completion is logged only when the resulting status is Complete, so a hop saved in
        // another status is written without this log.
        if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete && logger is not null)
        {
            AtlasHopGeoTriangulationOperatorLog.Completed(
                logger,
                hop.HopIp,
                hop.Latitude!.Value,
                hop.Longitude!.Value,
                inferredCountry,
                hop.GeoRadiusKm!.Value);
        }

        return new ApplyResult(Applied: true, storedRefinement);
    }
}
