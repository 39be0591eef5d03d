/*
 * Audits stored geographic estimates for traceroute hops and POPs and replaces those that a
 * freshly computed RTT-based estimate beats. The scheduled run picks the longest-unrevisited hops
 * and POPs, splitting one configured per-run limit between them, and hands each id to the
 * per-target audit methods, which open their own database contexts. Each audit scores the stored
 * position and a fresh one against the same observer RTT samples, checks agent traceroute path
 * context for hops only, and lets the health evaluator decide whether to heal. Hop positions are
 * written here, while POP healing is delegated to the triangulation service.
 */
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Re-evaluates stored RTT-derived hop/POP estimates and replaces physically inconsistent positions with fresh corrected estimates.
/// </summary>
public sealed partial class AtlasGeoEstimateSelfHealingService : IAtlasGeoEstimateSelfHealingService
{
    /// <summary>
    /// Collaborators assigned once by the constructor; the class keeps no other state between
    /// calls.
    /// </summary>
    private IDbContextFactory<AlreLioDbContext> dbFactory;
    private IAtlasTriangulationContributorBestRttService contributorBestRtt;
    private IAtlasGeoTriangulationService geoTriangulationService;
    private IAtlasTracerouteStoreService tracerouteStore;
    private AtlasHopRefinementPlanOverlayStore hopRefinementOverlay;
    private AtlasConfig atlasConfig;
    private ILogger<AtlasGeoEstimateSelfHealingService> logger;

/// <remarks>Initializes self-healing with database context, contributor RTT data, geo estimators, and Atlas config.</remarks>
    public AtlasGeoEstimateSelfHealingService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasGeoTriangulationService geoTriangulationService,
        IAtlasTracerouteStoreService tracerouteStore,
        AtlasHopRefinementPlanOverlayStore hopRefinementOverlay,
        AtlasConfig atlasConfig,
        ILogger<AtlasGeoEstimateSelfHealingService> logger)
    {
        this.dbFactory = dbFactory;
        this.contributorBestRtt = contributorBestRtt;
        this.geoTriangulationService = geoTriangulationService;
        this.tracerouteStore = tracerouteStore;
        this.hopRefinementOverlay = hopRefinementOverlay;
        this.atlasConfig = atlasConfig;
        this.logger = logger;
    }

/// <remarks>Self-heals a bounded batch of hops and POPs that self-evaluate as physically inconsistent with their refreshed RTT groups.</remarks>
public async Task<int> RunScheduledAuditAsync(CancellationToken cancellationToken = default)
    {
        // A disabled feature ends the run before any database work, reporting zero healed targets.
        if (!IsEnabled())
        {
            return 0;
        }

        // The limit is split with the odd remainder going to POPs: a limit of 7 gives 3 hops and 4
        // POPs, and a limit of 1 gives 0 hops and 1 POP.
        int perRunLimit = atlasConfig.GeoSelfHealMaxTargetsPerRun;
        int hopBudget = perRunLimit / 2;
        int popBudget = perRunLimit - hopBudget;
        int healed = 0;

        // This context serves only the two selection queries, so they are untracked and carry just
        // ids; each audit reloads its target in a context of its own.
        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // Only hops in Complete state that already have coordinates qualify, oldest ResolvedAtUtc
        // first, falling back to UpdatedAtUtc when it is unset.
        var hopIps = await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete)
            .Where(x => x.Latitude != null && x.Longitude != null)
            .OrderBy(x => x.ResolvedAtUtc ?? x.UpdatedAtUtc)
            .Select(x => x.HopIp)
            .Take(hopBudget)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Targets are audited one after another, and each result counts only when a new position
        // was actually stored.
        foreach (string hopIp in hopIps)
        {
            if (await TryAuditHopAsync(hopIp, cancellationToken).ConfigureAwait(false))
            {
                healed++;
            }
        }

        // These filters match CanAuditPop, so only purely estimated, non-manual POPs with a
        // triangulation time are picked, oldest triangulation first.
        var popIds = await db.AtlasPops.AsNoTracking()
            .Where(x => x.PopConfidenceKind != AtlasPopConfidenceKind.Manual)
            .Where(x => x.DeclaredLatitude == null && x.DeclaredLongitude == null)
            .Where(x => x.EstimatedLatitude != null && x.EstimatedLongitude != null)
            .Where(x => x.GeoTriangulatedAtUtc != null)
            .OrderBy(x => x.GeoTriangulatedAtUtc)
            .Select(x => x.Id)
            .Take(popBudget)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var popId in popIds)
        {
            if (await TryAuditPopAsync(popId, cancellationToken).ConfigureAwait(false))
            {
                healed++;
            }
        }

        // Counts healed targets, not the number examined.
        return healed;
    }

/// <remarks>Heals one hop target when the shared evaluator detects an inconsistent RTT group and a corrected estimate is found.</remarks>
public async Task<bool> TryAuditHopAsync(string hopIp,
        CancellationToken cancellationToken = default)
    {
        // The guards are repeated because this method is public and can be called outside the
        // scheduled run.
        if (!IsEnabled() || string.IsNullOrWhiteSpace(hopIp))
        {
            return false;
        }

        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // Loaded with tracking because this same entity is modified and saved further down.
        var hop = await db.AtlasTracerouteHopGeos
            .FirstOrDefaultAsync(x => x.HopIp == hopIp, cancellationToken)
            .ConfigureAwait(false);
        // Unlike the scheduled selection, this check does not require Complete status, only stored
        // coordinates.
        if (hop == null || !CanAuditHop(hop))
        {
            return false;
        }

        // A hop with an open geo task is left alone.
        if (await AtlasGeoEstimateSelfHealingQueries.HasOpenHopGeoTaskAsync(db, hop.HopIp, cancellationToken)
                .ConfigureAwait(false))
        {
            return false;
        }

        // Without any contributor RTT rows for the hop there is nothing to score the positions
        // against.
        var observerRows = await contributorBestRtt.ListForHopTargetsAsync([hop.HopIp], cancellationToken)
            .ConfigureAwait(false);
        if (observerRows.Count == 0)
        {
            return false;
        }

        // The samples are built once and used to score both the stored and the fresh position, so
        // both violation rates rest on the same evidence; only the stored scoring keeps its batch
        // count.
        IReadOnlyList<AtlasRttTriangulationSample> observerSamples =
            await AtlasHopGeoContributorRttSampleBuilder.BuildFromHopBestRttRowsAsync(db, observerRows, cancellationToken)
                .ConfigureAwait(false);
        (double storedViolationRate, int batchCount) = AtlasGeoEstimateResidualEvaluator.ComputeViolationRate(
            hop.Latitude!.Value,
            hop.Longitude!.Value,
            observerSamples,
            atlasConfig.RipeHopGeoRttPhysicsSlackFactor,
            atlasConfig.GeoSelfHealMinContributorBatches);

        // The fresh estimate is computed independently of the stored position and may come back
        // empty.
        var hopTriangulation = await AtlasHopGeoClickHouseTriangulationRefinement.ComputeHopEstimateFromClickHouseAsync(
                db,
                contributorBestRtt,
                [hop.HopIp],
                atlasConfig,
                cancellationToken)
            .ConfigureAwait(false);
        AtlasRttGeoEstimate? freshEstimate = hopTriangulation.Estimate;
        // Stays null when no fresh estimate exists, which the evaluator receives as a missing
        // comparison.
        double? freshViolationRate = null;
        if (freshEstimate != null)
        {
            (freshViolationRate, _) = AtlasGeoEstimateResidualEvaluator.ComputeViolationRate(
                freshEstimate.Latitude,
                freshEstimate.Longitude,
                observerSamples,
                atlasConfig.RipeHopGeoRttPhysicsSlackFactor,
                atlasConfig.GeoSelfHealMinContributorBatches);
        }

        // The stored position is always checked against agent traceroute context; the fresh one
        // only when it exists, leaving null otherwise.
        bool? storedPathValid = await EvaluateHopPathContextAsync(
                db,
                hop,
                hop.Latitude!.Value,
                hop.Longitude!.Value,
                cancellationToken)
            .ConfigureAwait(false);
        bool? freshPathValid = freshEstimate == null
            ? null
            : await EvaluateHopPathContextAsync(db, hop, freshEstimate.Latitude, freshEstimate.Longitude, cancellationToken)
                .ConfigureAwait(false);

        // The evaluator weighs stored and fresh positions, rates, batch count and path checks, and
        // reports the decision together with the shift distance and rates used in the log.
        var report = AtlasGeoEstimateHealthEvaluator.Evaluate(
            new AtlasGeoEstimateHealthInput(
                hop.Latitude.Value,
                hop.Longitude.Value,
                hop.GeoRadiusKm,
                freshEstimate,
                storedViolationRate,
                batchCount,
                freshViolationRate,
                storedPathValid,
                freshPathValid),
            atlasConfig);
        // Healing needs both a positive decision and a fresh estimate, and the null test lets the
        // code below dereference the estimate.
        if (!report.ShouldHeal || freshEstimate == null)
        {
            return false;
        }

        (double healedLatitude, double healedLongitude, double healedRadiusKm)? pathCheckedEstimate =
            await AtlasHopGeoPathContextHelper.ConstrainEstimateFromAgentTracesAsync(
                    db,
                    tracerouteStore,
                    hop.HopIp,
                    null,
                    null,
                    freshEstimate.Latitude,
                    freshEstimate.Longitude,
                    freshEstimate.GeoRadiusKm,
                    atlasConfig.RipeHopGeoRttPhysicsSlackFactor,
                    atlasConfig.RipeHopGeoRttPhysicsEnabled,
                    cancellationToken)
                .ConfigureAwait(false);
        // The path constraint can reject the fresh estimate outright, in which case nothing is
        // written.
        if (pathCheckedEstimate == null)
        {
            return false;
        }

        // The constrained position and radius are stored, not the raw fresh estimate.
        hop.Latitude = pathCheckedEstimate.Value.healedLatitude;
        hop.Longitude = pathCheckedEstimate.Value.healedLongitude;
        hop.GeoRadiusKm = pathCheckedEstimate.Value.healedRadiusKm;
        // A hop the refinement overlay marks as active is set InProgress; any other returns to
        // Complete and stays eligible for later scheduled selection.
        hop.RefinementStatusKind = hopRefinementOverlay.IsActiveHop(hop.HopIp)
            ? AtlasHopRefinementStatusKind.InProgress
            : AtlasHopRefinementStatusKind.Complete;
        // Resetting ResolvedAtUtc moves this hop to the end of the scheduled ordering.
        hop.ResolvedAtUtc = DateTime.UtcNow;
        hop.UpdatedAtUtc = DateTime.UtcNow;
        // One save commits the position, radius, status and timestamps together.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // A missing fresh violation rate is logged as 0.
        logger.LogInformation(
            "Atlas geo self-heal applied hop {HopIp}: shift {ShiftKm:F1} km, stored violation rate {StoredRate:F2}, fresh violation rate {FreshRate:F2}.",
            hop.HopIp,
            report.ShiftKm,
            report.StoredViolationRate,
            report.FreshViolationRate ?? 0);
        return true;
    }

/// <remarks>Heals one POP target when its agent observer group yields a fresh estimate the evaluator prefers.</remarks>
public async Task<bool> TryAuditPopAsync(Guid popId,
        CancellationToken cancellationToken = default)
    {
        // An empty POP id is rejected before opening a database context.
        if (!IsEnabled() || popId == Guid.Empty)
        {
            return false;
        }

        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // The POP entity is only read here; any stored change comes from the refinement call
        // below.
        AtlasPopEntity? pop = await db.AtlasPops.FirstOrDefaultAsync(x => x.Id == popId, cancellationToken)
            .ConfigureAwait(false);
        if (pop == null || !CanAuditPop(pop))
        {
            return false;
        }

        // The mesh profile ties the POP to an agent, and both the fresh estimate and the
        // refinement are keyed by that agent id.
        AtlasAgentMeshProfileEntity? profile = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .FirstOrDefaultAsync(x => x.IdAtlasPop == popId, cancellationToken)
            .ConfigureAwait(false);
        if (profile == null)
        {
            return false;
        }

        // Observer samples are gathered by POP id and reused to score the stored and fresh
        // positions.
        IReadOnlyList<AtlasRttTriangulationSample> observerSamples = await BuildPopObserverSamplesAsync(
                db,
                profile.IdAgent,
                pop.Id,
                cancellationToken)
            .ConfigureAwait(false);
        (double storedViolationRate, int batchCount) = AtlasGeoEstimateResidualEvaluator.ComputeViolationRate(
            pop.EstimatedLatitude!.Value,
            pop.EstimatedLongitude!.Value,
            observerSamples,
            atlasConfig.RipeHopGeoRttPhysicsSlackFactor,
            atlasConfig.GeoSelfHealMinContributorBatches);

        // This estimate serves only the evaluation; the position finally stored comes from the
        // refinement call.
        AtlasRttGeoEstimate? freshEstimate = await geoTriangulationService.TryComputePopEstimateAsync(
                profile.IdAgent,
                cancellationToken)
            .ConfigureAwait(false);
        double? freshViolationRate = null;
        if (freshEstimate != null)
        {
            (freshViolationRate, _) = AtlasGeoEstimateResidualEvaluator.ComputeViolationRate(
                freshEstimate.Latitude,
                freshEstimate.Longitude,
                observerSamples,
                atlasConfig.RipeHopGeoRttPhysicsSlackFactor,
                atlasConfig.GeoSelfHealMinContributorBatches);
        }

        // POPs have no traceroute path context, so both path checks are passed as null.
        var report = AtlasGeoEstimateHealthEvaluator.Evaluate(
            new AtlasGeoEstimateHealthInput(
                pop.EstimatedLatitude.Value,
                pop.EstimatedLongitude.Value,
                pop.GeoRadiusKm,
                freshEstimate,
                storedViolationRate,
                batchCount,
                freshViolationRate,
                null,
                null),
            atlasConfig);
        if (!report.ShouldHeal || freshEstimate == null)
        {
            return false;
        }

        // The applied position is whatever this refinement produces with prior blending skipped,
        // so it need not equal the estimate that was evaluated.
        bool applied = await geoTriangulationService
            .RefinePopFromClickHouseSamplesAsync(profile.IdAgent, skipPriorBlend: true, cancellationToken)
            .ConfigureAwait(false);
        // The refinement can decline to apply, and then the POP counts as not healed.
        if (!applied)
        {
            return false;
        }

        logger.LogInformation(
            "Atlas geo self-heal applied POP {PopId}: shift {ShiftKm:F1} km, stored violation rate {StoredRate:F2}, fresh violation rate {FreshRate:F2}.",
            popId,
            report.ShiftKm,
            report.StoredViolationRate,
            report.FreshViolationRate ?? 0);
        return true;
    }

    /// <remarks>Blocking scheduled-work adapter; runs one audit batch.</remarks>
    public int RunScheduledAudit(CancellationToken cancellationToken = default)
        => SyncOverAsync.Run(() => RunScheduledAuditAsync(cancellationToken));

    /// <summary>
    /// Requires the self-heal flag plus either RIPE configuration or probe landmark triangulation.
    /// </summary>
    private bool IsEnabled()
        => atlasConfig.GeoSelfHealEnabled && (atlasConfig.IsRipeConfigured || atlasConfig.RipeProbeLandmarkTriangulationEnabled);

    /// <summary>A hop is audited only when it holds a stored position to score.</summary>
    private static bool CanAuditHop(AtlasTracerouteHopGeoEntity hop)
        => hop.Latitude != null && hop.Longitude != null;

    /// <summary>
    /// Same filter as the scheduled POP selection: a purely estimated position, never an
    /// operator-declared one.
    /// </summary>
    private static bool CanAuditPop(AtlasPopEntity pop)
        => pop.PopConfidenceKind != AtlasPopConfidenceKind.Manual
           && pop.DeclaredLatitude == null && pop.DeclaredLongitude == null
           && pop.EstimatedLatitude != null && pop.EstimatedLongitude != null
           && pop.GeoTriangulatedAtUtc != null;

    /// <summary>
    /// Checks one candidate position against agent traceroutes for the hop, using its country code
    /// and the configured context jump limit; it always returns true or false, and null appears
    /// only at the caller when no fresh estimate exists.
    /// </summary>
    private async Task<bool?> EvaluateHopPathContextAsync(
        AlreLioDbContext db,
        AtlasTracerouteHopGeoEntity hop,
        double latitude,
        double longitude,
        CancellationToken cancellationToken)
    {
        bool accepts = await AtlasHopGeoPathContextHelper.AcceptsEstimateFromAgentTracesAsync(
                db,
                tracerouteStore,
                hop.HopIp,
                null,
                null,
                latitude,
                longitude,
                hop.CountryCode,
                atlasConfig.RipeHopGeoMaxContextJumpKm,
                atlasConfig.RipeHopGeoRttPhysicsSlackFactor,
                atlasConfig.RipeHopGeoRttPhysicsEnabled,
                cancellationToken)
            .ConfigureAwait(false);
        return accepts;
    }

    /// <summary>
    /// Delegates to the POP sample builder, which looks samples up by POP id through the
    /// contributor RTT service.
    /// </summary>
    private async Task<IReadOnlyList<AtlasRttTriangulationSample>> BuildPopObserverSamplesAsync(
        AlreLioDbContext db,
        Guid sourceAgentId,
        Guid popId,
        CancellationToken cancellationToken)
        => await AtlasPopGeoClickHouseTriangulation.BuildRttSamplesAsync(
                db,
                contributorBestRtt,
                popId,
                cancellationToken)
            .ConfigureAwait(false);
}
