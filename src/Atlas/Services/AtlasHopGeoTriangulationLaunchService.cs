/*
 * Validates an operator request to triangulate a public IPv4 hop, then runs the refinement steps
 * in a fixed order. The hop is resolved or enqueued and mapped to its measurement IP. If that IP
 * has a row still needing refinement, the row is forced into operator in-progress state and stored
 * samples are applied. The hop is then registered for mesh refinement and all agent plans are
 * refreshed. A RIPE task is queued and run only when RIPE is configured, and a fresh context reads
 * the hop row back so the response shows the status after these steps.
 */
using AlreLio.Atlas.Seed;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>Queues mesh map-seed refinement and per-agent RIPE traceroute tasks for a public hop IP.</summary>
public sealed class AtlasHopGeoTriangulationLaunchService : IAtlasHopGeoTriangulationLaunchService
{
    /// <summary>
    /// Each launch creates its own contexts from this factory and disposes them itself.
    /// </summary>
    private readonly IDbContextFactory<global::AlreLio.Data.AlreLioDbContext> dbFactory;
    private readonly IAtlasTracerouteHopGeolocationService hopGeolocation;
    private readonly IAtlasHopDeviceClusterService hopDeviceCluster;
    private readonly IAtlasHopRefinementPlanner hopRefinementPlanner;
    private readonly IAtlasMeasurementPlanner measurementPlanner;
    private readonly IAtlasGeoTriangulationTaskService geoTriangulationTasks;
    private readonly IAtlasTriangulationContributorBestRttService contributorBestRtt;
    private readonly IAtlasTracerouteStoreService tracerouteStore;
    private readonly AtlasConfig atlasConfig;

    /// <summary>Creates the operator launch service.</summary>
    public AtlasHopGeoTriangulationLaunchService(
        IDbContextFactory<global::AlreLio.Data.AlreLioDbContext> dbFactory,
        IAtlasTracerouteHopGeolocationService hopGeolocation,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        IAtlasHopRefinementPlanner hopRefinementPlanner,
        IAtlasMeasurementPlanner measurementPlanner,
        IAtlasGeoTriangulationTaskService geoTriangulationTasks,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        AtlasConfig atlasConfig)
    {
        this.dbFactory = dbFactory;
        this.hopGeolocation = hopGeolocation;
        this.hopDeviceCluster = hopDeviceCluster;
        this.hopRefinementPlanner = hopRefinementPlanner;
        this.measurementPlanner = measurementPlanner;
        this.geoTriangulationTasks = geoTriangulationTasks;
        this.contributorBestRtt = contributorBestRtt;
        this.tracerouteStore = tracerouteStore;
        this.atlasConfig = atlasConfig;
    }

    /// <inheritdoc />
    public async Task<AtlasHopGeoTriangulationLaunchResponse> LaunchAsync(
        string hopIp,
        string requestedBy,
        CancellationToken cancellationToken = default)
    {
        // Blank or whitespace arguments throw before any lookup, database or network work.
        if (string.IsNullOrWhiteSpace(hopIp))
        {
            throw new ArgumentException("hopIp is required.", nameof(hopIp));
        }

        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        }

        // The trimmed IP is used for validation and registration, so surrounding whitespace never
        // yields a separate hop.
        var trimmedHopIp = hopIp.Trim();
        if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(trimmedHopIp))
        {
            throw new ArgumentException("Hop IP must be a public routable IPv4 address.");
        }

        // Passing null as the first argument means only the IP is checked against the forbidden
        // landmark policy.
        if (AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(null, trimmedHopIp))
        {
            throw new InvalidOperationException("This IP cannot be probed for hop geolocation.");
        }

        // Hops already marked NotNeeded are refused, so fixed landmark or hostname locations are
        // never reopened by an operator.
        var hopEntity = await hopGeolocation.ResolveOrEnqueueAsync(trimmedHopIp, cancellationToken).ConfigureAwait(false);
        if (hopEntity.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded)
        {
            throw new InvalidOperationException(
                "This hop already has fixed landmark or hostname geolocation and does not need triangulation.");
        }

        var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The measurement IP can differ from the requested IP; the tracked-row lookup, the
            // RIPE task and the final read all use it.
            var measurementHopIp = await hopDeviceCluster
                .ResolveMeasurementHopIpAsync(db, trimmedHopIp, cancellationToken)
                .ConfigureAwait(false);
            var trackedHop = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.HopIp == measurementHopIp, cancellationToken)
                .ConfigureAwait(false);
            // Only an existing row that still needs refinement is forced into progress; a missing
            // row goes straight to registration.
            if (trackedHop is not null &&
                trackedHop.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
            {
                var geoTarget = await AtlasHopDeviceGeoRules
                    .ResolveGeoWriteTargetAsync(db, trackedHop, cancellationToken)
                    .ConfigureAwait(false);
                var nowUtc = DateTime.UtcNow;
                AtlasHopDeviceGeoRules.ForceOperatorRefinementInProgress(trackedHop, geoTarget, nowUtc);
                // Saving first means the forced state is persisted even if the stored-sample
                // refinement then throws.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await AtlasHopGeoClickHouseTriangulationRefinement.TryApplyStoredSampleRefinementAsync(
                    db,
                    contributorBestRtt,
                    tracerouteStore,
                    hopDeviceCluster,
                    trackedHop,
                    atlasConfig,
                    sourceAgentId: null,
                    targetAgentId: null,
                    utcNow: nowUtc,
                    cancellationToken).ConfigureAwait(false);
            }

            // The requested IP, not the measurement IP, is registered, and assigning all mesh PoPs
            // makes it plannable whatever its prior sample counts.
            await hopRefinementPlanner.RegisterHopsForRefinementAsync(
                new[] { trimmedHopIp },
                assignAllMeshPops: true,
                cancellationToken).ConfigureAwait(false);

            // Refreshing after registration lets agent plans include the hop that was just
            // registered.
            await AtlasMeasurementPlanRefresh.RefreshAllAgentPlansAsync(
                measurementPlanner,
                geoTriangulationTasks,
                dbFactory,
                cancellationToken).ConfigureAwait(false);

            // Stays null when RIPE is not configured or when enqueueing returns no task, and the
            // response carries it either way.
            Guid? ripeTaskId = null;
            if (atlasConfig.IsRipeConfigured)
            {
                ripeTaskId = await geoTriangulationTasks.EnqueueOperatorMeasurementAsync(
                    measurementHopIp,
                    requestedBy,
                    cancellationToken).ConfigureAwait(false);

                if (ripeTaskId.HasValue)
                {
                    // Runs only when a task was queued, passing the configured limit on concurrent
                    // triangulation tasks.
                    await geoTriangulationTasks.TryExecutePendingHopTasksAsync(
                        atlasConfig.HopGeoMaxConcurrentTriangulationTasks,
                        cancellationToken).ConfigureAwait(false);
                }
            }

            // A separate no-tracking context reads the row as saved, not as tracked by the first
            // context.
            var readDb = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var hopRow = await readDb.AtlasTracerouteHopGeos
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.HopIp == measurementHopIp, cancellationToken)
                    .ConfigureAwait(false);

                // MeshRefinementRegistered is always true here because registration completed
                // without throwing; the status falls back to Pending when no row exists.
                return new AtlasHopGeoTriangulationLaunchResponse
                {
                    HopIp = trimmedHopIp,
                    MeasurementHopIp = measurementHopIp,
                    MeshRefinementRegistered = true,
                    RipeConfigured = atlasConfig.IsRipeConfigured,
                    RipeGeoTaskId = ripeTaskId,
                    RefinementStatusKind = hopRow?.RefinementStatusKind ?? AtlasHopRefinementStatusKind.Pending
                };
            }
            finally
            {
                await readDb.DisposeAsync();
            }
        }
        finally
        {
            // Disposed in finally so the context is released even when a step above throws.
            await db.DisposeAsync();
        }
    }
}
