/*
 * Moves pending traceroute hop geolocation records toward Complete. The batch loop loads Pending
 * hops, most recently updated first, and skips ids already seen in the run. For each hop it tries
 * a finalization from stored samples, then falls back to an outside-best-probe-disk check when the
 * hop has coordinates, or to a stored-sample refinement when it does not, and saves once per
 * batch. Other helpers register hop IPs with the refinement planner and refresh every agent plan,
 * or promote one hop from evidence already on its write target. The single-hop helpers only change
 * tracked entities and leave saving to the caller.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

internal static class AtlasHopGeoRefinementRecovery
{
    /// <summary>
    /// Evaluated counts hops fetched. Finalized counts hops completed by the stored-sample
    /// finalization step, and MeshGateCompleted counts hops completed by the fallback step.
    /// </summary>
    internal sealed record StoredSampleBatchResult(int Evaluated, int Finalized, int MeshGateCompleted);

    /// <summary>
    /// HopsRegistered is the number of IPs passed in, not a count confirmed by the planner.
    /// AgentsRefreshed is the number of mesh profile rows counted before the refresh.
    /// </summary>
    internal sealed record MeshRegisterResult(int HopsRegistered, int AgentsRefreshed);

    /// <summary>
    /// Repeats single batches until one comes back short. For example, with batchSize 100, batches
    /// of 100, 100 and 37 stop after the third with Evaluated 237. If the pending count is an exact
    /// multiple, one extra query returns an empty batch and ends the loop.
    /// </summary>
    internal static async Task<StoredSampleBatchResult> ApplyStoredSampleRefinementAllBatchesAsync(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasConfig atlasConfig,
        int batchSize,
        Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken cancellationToken = default,
        Func<int, int, int, CancellationToken, Task>? onBatchComplete = null)
    {
        var evaluated = 0;
        var finalized = 0;
        var meshGateCompleted = 0;
        // Shared with every batch call and filled there, so a hop is evaluated at most once per
        // run even if it stays Pending.
        var evaluatedIds = new HashSet<Guid>();
        while (true)
        {
            var batch = await ApplyStoredSampleRefinementBatchAsync(
                dbFactory,
                contributorBestRtt,
                tracerouteStore,
                hopDeviceCluster,
                atlasConfig,
                batchSize,
                logger,
                evaluatedIds,
                cancellationToken).ConfigureAwait(false);
            evaluated += batch.Evaluated;
            finalized += batch.Finalized;
            meshGateCompleted += batch.MeshGateCompleted;
            // The callback receives running totals since the start of the run, not the counts of
            // this batch.
            if (onBatchComplete is not null)
                await onBatchComplete(evaluated, finalized, meshGateCompleted, cancellationToken).ConfigureAwait(false);
            // A short batch means the pending set is exhausted; a full batch loops again. Hops
            // already evaluated in this run are not fetched again, even when they stay pending.
            if (batch.Evaluated < batchSize)
                break;
        }

        return new StoredSampleBatchResult(evaluated, finalized, meshGateCompleted);
    }

    /// <summary>
    /// Uses its own short-lived context per batch. Hop ids are added to evaluatedIds even when
    /// nothing is applied.
    /// </summary>
    internal static async Task<StoredSampleBatchResult> ApplyStoredSampleRefinementBatchAsync(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasConfig atlasConfig,
        int batchSize,
        Microsoft.Extensions.Logging.ILogger logger,
        HashSet<Guid> evaluatedIds,
        CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The growing evaluatedIds set is part of the query filter, so later batches exclude every
        // hop already tried in this run.
        var hops = await db.AtlasTracerouteHopGeos
            .Where(x =>
                x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending)
            .Where(x => x.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
            .Where(x => !evaluatedIds.Contains(x.Id))
            .OrderByDescending(x => x.UpdatedAtUtc)
            .Take(batchSize)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // An empty batch returns zeros without calling SaveChanges.
        if (hops.Count == 0)
            return new StoredSampleBatchResult(0, 0, 0);

        // One timestamp is shared by every hop in the batch, so all writes from this batch carry
        // the same time.
        var utcNow = DateTime.UtcNow;
        var finalized = 0;
        var meshGateCompleted = 0;
        foreach (var hop in hops)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Recorded before the attempt, so a hop that throws or stays Pending is still never
            // fetched again in this run.
            evaluatedIds.Add(hop.Id);
            // Counts as finalized only when the call applied a change and the hop actually reached
            // Complete. An applied result that leaves the hop Pending falls through to the
            // fallback step.
            if ((await AtlasHopGeoClickHouseTriangulationRefinement.TryFinalizeFromStoredSamplesAtStartupAsync(
                    db,
                    contributorBestRtt,
                    tracerouteStore,
                    hopDeviceCluster,
                    hop,
                    atlasConfig,
                    sourceAgentId: null,
                    targetAgentId: null,
                    utcNow: utcNow,
                    cancellationToken: cancellationToken,
                    logger: logger).ConfigureAwait(false)).Applied &&
                hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete)
            {
                finalized++;
                continue;
            }

            // The choice rests only on whether both coordinates are present: existing coordinates
            // go to the best-probe-disk check, and missing ones go to the stored-sample
            // refinement.
            var stored = hop.Latitude is double && hop.Longitude is double
                ? await AtlasHopGeoClickHouseTriangulationRefinement.TryApplyWhenOutsideBestProbeDiskAsync(
                        db,
                        contributorBestRtt,
                        tracerouteStore,
                        hopDeviceCluster,
                        hop,
                        atlasConfig,
                        sourceAgentId: null,
                        targetAgentId: null,
                        utcNow: utcNow,
                        cancellationToken: cancellationToken,
                        logger: logger).ConfigureAwait(false)
                : await AtlasHopGeoClickHouseTriangulationRefinement.TryApplyStoredSampleRefinementAsync(
                        db,
                        contributorBestRtt,
                        tracerouteStore,
                        hopDeviceCluster,
                        hop,
                        atlasConfig,
                        sourceAgentId: null,
                        targetAgentId: null,
                        utcNow: utcNow,
                        cancellationToken: cancellationToken,
                        logger: logger).ConfigureAwait(false);
            // Counted only when the fallback both applied and left the hop Complete.
            if (stored.Applied && hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete)
                meshGateCompleted++;
        }

        // Changes from the whole batch are saved together. If cancellation throws inside the loop,
        // this save is skipped and the batch's changes are not persisted, although their ids are
        // already in evaluatedIds.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return new StoredSampleBatchResult(hops.Count, finalized, meshGateCompleted);
    }

    /// <summary>
    /// Registers the hop IPs with the refinement planner, counts agent mesh profiles, then
    /// refreshes all agent measurement plans.
    /// </summary>
    internal static async Task<MeshRegisterResult> RegisterMeshProbesForHopIpsAsync(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasHopRefinementPlanner hopRefinementPlanner,
        IAtlasMeasurementPlanner measurementPlanner,
        IAtlasGeoTriangulationTaskService geoTriangulationTasks,
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default)
    {
        // An empty list returns early, skipping both registration and the plan refresh.
        if (hopIps.Count == 0)
            return new MeshRegisterResult(0, 0);

        // Awaited before the refresh below, so the refresh starts only after registration has
        // finished.
        await hopRefinementPlanner.RegisterHopsForRefinementAsync(
            hopIps,
            cancellationToken: cancellationToken).ConfigureAwait(false);

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Select before Count still counts one entry per profile row. Duplicate agent ids would
        // each be counted.
        var agents = await db.AtlasAgentMeshProfiles
            .AsNoTracking()
            .Select(x => x.IdAgent)
            .CountAsync(cancellationToken)
            .ConfigureAwait(false);
        await AtlasMeasurementPlanRefresh.RefreshAllAgentPlansAsync(
            measurementPlanner,
            geoTriangulationTasks,
            dbFactory,
            cancellationToken).ConfigureAwait(false);

        return new MeshRegisterResult(hopIps.Count, agents);
    }

    /// <summary>
    /// Marks a Pending hop Complete when its resolved write target already holds a registered
    /// complete estimate. Returns false without changes otherwise.
    /// </summary>
    internal static async Task<bool> TryCompleteFromRegisteredEstimateAsync(
        AlreLioDbContext db,
        AtlasTracerouteHopGeoEntity hop,
        DateTime utcNow,
        CancellationToken cancellationToken = default)
    {
        if (hop.RefinementStatusKind != AtlasHopRefinementStatusKind.Pending)
            return false;

        // The write target may be a different entity from the hop itself, which is why both are
        // updated below.
        var writeTarget = await AtlasHopDeviceGeoRules
            .ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
            .ConfigureAwait(false);
        if (!AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(writeTarget))
            return false;

        // The write target's status is set even if it was not Pending. Only the hop itself was
        // checked above.
        writeTarget.RefinementStatusKind = AtlasHopRefinementStatusKind.Complete;
        // ??= keeps any earlier resolution time and only fills it when missing.
        writeTarget.ResolvedAtUtc ??= utcNow;
        writeTarget.UpdatedAtUtc = utcNow;

        // Mirrors the completion onto the hop when it is a separate object that is still Pending.
        if (!ReferenceEquals(hop, writeTarget) &&
            hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending)
        {
            hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Complete;
            hop.ResolvedAtUtc ??= utcNow;
            hop.UpdatedAtUtc = utcNow;
        }

        return true;
    }

    /// <summary>
    /// Promotes a hop that has both coordinates when its write target is Pending, has an applied
    /// coordinate estimate, and has a finished paired RIPE measurement for its IP.
    /// </summary>
    internal static async Task<bool> TryPromoteHopAfterRipeCoordinateApplyAsync(
        AlreLioDbContext db,
        AtlasTracerouteHopGeoEntity hop,
        DateTime utcNow,
        CancellationToken cancellationToken = default)
    {
        if (hop.RefinementStatusKind != AtlasHopRefinementStatusKind.Pending ||
            hop.Latitude is null ||
            hop.Longitude is null)
        {
            return false;
        }

        var writeTarget = await AtlasHopDeviceGeoRules
            .ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
            .ConfigureAwait(false);
        // Unlike the registered-estimate path, this path also requires the write target itself to
        // be Pending.
        if (writeTarget.RefinementStatusKind != AtlasHopRefinementStatusKind.Pending ||
            !AtlasHopDeviceGeoRules.HasAppliedCoordinateEstimate(writeTarget))
        {
            return false;
        }

        // Looks for any non-deleted HopGeoPaired measurement that targets the write target's
        // HopIp, has Completed status and has a completion time.
        var pendingRipe = await db.AtlasRipeMeasurements
            .AsNoTracking()
            .AnyAsync(
                x => x.DeletedAt == null &&
                     x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoPaired &&
                     x.TargetIpv4 == writeTarget.HopIp &&
                     x.StatusKind == AtlasRipeMeasurementStatusKind.Completed &&
                     x.CompletedAtUtc != null,
                cancellationToken)
            .ConfigureAwait(false);
        if (!pendingRipe)
            return false;

        // The same completion updates as the registered-estimate path, applied only after all
        // three checks pass.
        writeTarget.RefinementStatusKind = AtlasHopRefinementStatusKind.Complete;
        writeTarget.ResolvedAtUtc ??= utcNow;
        writeTarget.UpdatedAtUtc = utcNow;

        if (!ReferenceEquals(hop, writeTarget) &&
            hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending)
        {
            hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Complete;
            hop.ResolvedAtUtc ??= utcNow;
            hop.UpdatedAtUtc = utcNow;
        }

        return true;
    }

    /// <summary>
    /// Runs the same two steps as one iteration of the batch loop, but for a single Pending hop and
    /// without saving.
    /// </summary>
    internal static async Task<bool> TryFinalizeMeshForHopAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasTracerouteHopGeoEntity hop,
        AtlasConfig atlasConfig,
        DateTime utcNow,
        Microsoft.Extensions.Logging.ILogger logger,
        CancellationToken cancellationToken = default)
    {
        if (hop.RefinementStatusKind != AtlasHopRefinementStatusKind.Pending)
            return false;

        // Returns early when stored-sample finalization alone brings the hop to Complete.
        if ((await AtlasHopGeoClickHouseTriangulationRefinement.TryFinalizeFromStoredSamplesAtStartupAsync(
                db,
                contributorBestRtt,
                tracerouteStore,
                hopDeviceCluster,
                hop,
                atlasConfig,
                sourceAgentId: null,
                targetAgentId: null,
                utcNow: utcNow,
                cancellationToken: cancellationToken,
                logger: logger).ConfigureAwait(false)).Applied &&
            hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete)
        {
            return true;
        }

        var stored = hop.Latitude is double && hop.Longitude is double
            ? await AtlasHopGeoClickHouseTriangulationRefinement.TryApplyWhenOutsideBestProbeDiskAsync(
                    db,
                    contributorBestRtt,
                    tracerouteStore,
                    hopDeviceCluster,
                    hop,
                    atlasConfig,
                    sourceAgentId: null,
                    targetAgentId: null,
                    utcNow: utcNow,
                    cancellationToken: cancellationToken,
                    logger: logger).ConfigureAwait(false)
            : await AtlasHopGeoClickHouseTriangulationRefinement.TryApplyStoredSampleRefinementAsync(
                    db,
                    contributorBestRtt,
                    tracerouteStore,
                    hopDeviceCluster,
                    hop,
                    atlasConfig,
                    sourceAgentId: null,
                    targetAgentId: null,
                    utcNow: utcNow,
                    cancellationToken: cancellationToken,
                    logger: logger).ConfigureAwait(false);

        // True only when the fallback applied and left the hop Complete. An applied change that
        // leaves the hop Pending returns false.
        return stored.Applied && hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete;
    }
}
