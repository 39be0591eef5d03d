/*
 * Fills free slots in the hop-geolocation queue. Jobs that are Queued or Polling are counted
 * against RipeMaxConcurrentMeasurements. The method then reads up to twice the free capacity of
 * hop rows whose refinement is Pending or InProgress, most recently updated first. Each hop passes
 * a chain of skip rules: address filters, cooldowns, active jobs, existing estimates, block rules,
 * and an attempt to refine from stored samples instead. Hops that survive get a Queued job without
 * an MSM id, which the polling side later submits. Changes to hop status and new jobs are saved
 * together in one SaveChangesAsync at the end.
 */
using AlreLio.Atlas.Seed;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Triangulation of traceroute hop IPv4 addresses using RIPE Atlas ping measurements.
/// </summary>
public sealed partial class AtlasRipeHopGeolocationOrchestrator : IAtlasRipeHopGeolocationOrchestrator
{
    private IDbContextFactory<AlreLioDbContext> _dbFactory;
    private AtlasConfig _atlasConfig;
    private Ripe.IRipeAtlasMeasurementClient _measurementClient;
    private IAtlasRipeProbeCatalogCache _probeCatalogCache;
    private IAtlasTracerouteStoreService _tracerouteStore;
    private IAtlasTriangulationContributorBestRttService _contributorBestRtt;
    private IAtlasHopDeviceClusterService _hopDeviceCluster;
    private AtlasHopRefinementPlanOverlayStore _hopRefinementOverlay;
    private ILogger<AtlasRipeHopGeolocationOrchestrator> _logger;
    /// <summary>
    /// Built in the constructor from the same dependencies. geoReferenceMutation and
    /// triangulationRttSampleStore reach only this pipeline and are not stored as fields.
    /// </summary>
    private readonly AtlasRipeHopGeoPipeline _hopGeoPipeline;

    public AtlasRipeHopGeolocationOrchestrator(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        AtlasConfig atlasConfig,
        Ripe.IRipeAtlasMeasurementClient measurementClient,
        IAtlasRipeProbeCatalogCache probeCatalogCache,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasGeoReferenceMutationService geoReferenceMutation,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasHopRefinementPlanOverlayStore hopRefinementOverlay,
        ILogger<AtlasRipeHopGeolocationOrchestrator> logger)
    {
        _dbFactory = dbFactory;
        _atlasConfig = atlasConfig;
        _measurementClient = measurementClient;
        _probeCatalogCache = probeCatalogCache;
        _tracerouteStore = tracerouteStore;
        _contributorBestRtt = contributorBestRtt;
        _hopDeviceCluster = hopDeviceCluster;
        _hopRefinementOverlay = hopRefinementOverlay;
        _logger = logger;
        _hopGeoPipeline = new AtlasRipeHopGeoPipeline(
            _dbFactory,
            _atlasConfig,
            _measurementClient,
            _probeCatalogCache,
            _tracerouteStore,
            geoReferenceMutation,
            triangulationRttSampleStore,
            _contributorBestRtt,
            _hopDeviceCluster,
            _hopRefinementOverlay,
            _logger);
    }

    /// <inheritdoc />
    public async Task<int> EnqueuePendingHopMeasurementsAsync(CancellationToken cancellationToken = default)
    {
        // Without RIPE configuration the database is not opened and 0 is returned.
        if (!_atlasConfig.IsRipeConfigured)
        {
            return 0;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var inFlight = await db.AtlasRipeMeasurements
            .CountAsync(
                x => x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeolocation
                     && (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued
                         || x.StatusKind == AtlasRipeMeasurementStatusKind.Polling),
                cancellationToken)
            .ConfigureAwait(false);
        // Free slots are clamped at zero. For example, a limit of 5 with 3 jobs in flight leaves 2
        // slots and reads up to 4 candidates; 7 in flight gives 0 and the method returns at once.
        var capacity = Math.Max(0, _atlasConfig.RipeMaxConcurrentMeasurements - inFlight);
        if (capacity == 0)
        {
            return 0;
        }

        // Activity that is newer than this cutoff counts as recent enough to skip a hop.
        var cooldownCutoff = DateTime.UtcNow - AtlasGeoTriangulationTaskService.HopTriangulationCooldown;
        var agentPublicIps = await ListAgentPublicIpv4Async(db, cancellationToken).ConfigureAwait(false);
        var activeTargets = await db.AtlasRipeMeasurements
            .Where(x => x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeolocation
                        && (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued
                            || x.StatusKind == AtlasRipeMeasurementStatusKind.Polling))
            .Select(x => x.TargetIpv4)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Ordinal set of targets that already have an active job. New entries are added during the
        // loop, so one address is queued at most once per pass even if several hop rows share it.
        var activeTargetSet = activeTargets.ToHashSet(StringComparer.Ordinal);
        // Reading twice the free capacity leaves room for candidates that the rules below skip. If
        // more than half are skipped, fewer jobs than capacity are queued in this pass.
        var candidates = await db.AtlasTracerouteHopGeos
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending
                     || x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress)
            .Where(x => x.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
            .OrderByDescending(x => x.UpdatedAtUtc)
            .Take(capacity * 2)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var enqueued = 0;
        var nowEnqueue = DateTime.UtcNow;
        var dirty = false;
        foreach (var hop in candidates)
        {
            // Stops as soon as the free slots are used.
            if (enqueued >= capacity)
            {
                break;
            }

            // Skips addresses that are not publicly routable, that belong to an agent, or that
            // match the forbidden-landmark policy.
            if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(hop.HopIp)
                || agentPublicIps.Contains(hop.HopIp)
                || AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(hop.Hostname, hop.HopIp, hop.Asn))
            {
                continue;
            }

            // Skips a hop that has a Complete refinement resolved within the cooldown, needs no
            // retriangulation, and is not flagged by the spread gate. The conditions
            // short-circuit, so the asynchronous gate query runs only when all the others hold.
            if (!AtlasHopGeoRetriangulationRules.NeedsRetriangulation(hop)
                && hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete
                && hop.ResolvedAtUtc.HasValue
                && hop.ResolvedAtUtc.Value >= cooldownCutoff
                && !await AtlasHopGeoBestProbeRttSpreadRipeGate
                    .RequiresWorldwideDiscoveryAsync(_contributorBestRtt, hop.HopIp, _atlasConfig, cancellationToken)
                    .ConfigureAwait(false))
            {
                continue;
            }

            // A registered complete estimate on the hop itself is enough to skip it when there is
            // also a Completed RIPE job for the address within the cooldown and the spread gate
            // does not ask for worldwide discovery.
            if (!AtlasHopGeoRetriangulationRules.NeedsRetriangulation(hop)
                && AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(hop))
            {
                var registeredMeasurement = await db.AtlasRipeMeasurements
                    .AsNoTracking()
                    .AnyAsync(
                        x => x.TargetIpv4 == hop.HopIp
                             && x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeolocation
                             && x.StatusKind == AtlasRipeMeasurementStatusKind.Completed
                             && x.CompletedAtUtc != null
                             && x.CompletedAtUtc >= cooldownCutoff,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (registeredMeasurement
                    && await AtlasHopGeoBestProbeRttSpreadRipeGate
                        .RequiresWorldwideDiscoveryAsync(_contributorBestRtt, hop.HopIp, _atlasConfig, cancellationToken)
                        .ConfigureAwait(false) is false)
                {
                    continue;
                }
            }

            // An address that already has a Queued or Polling job is never queued twice.
            if (activeTargetSet.Contains(hop.HopIp))
            {
                continue;
            }

            var hopForSpreadGate = await AtlasHopDeviceGeoRules
                .ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
                .ConfigureAwait(false);
            // If the geo write target already holds a registered complete estimate, the hop status
            // is updated and marked dirty instead of queueing a job.
            if (AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(hopForSpreadGate))
            {
                AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(hop, hopForSpreadGate, nowEnqueue);
                dirty = true;
                continue;
            }

            if (await AtlasHopDeviceGeoRules
                    .IsRipeHopGeoEnqueueBlockedAsync(db, _contributorBestRtt, hop, hop.HopIp, _atlasConfig, cancellationToken)
                    .ConfigureAwait(false))
            {
                // When enqueue is blocked, a hop that is already Complete, or whose target lacks a
                // registered estimate, is left unchanged. Otherwise the hop is marked Complete
                // with a fresh timestamp.
                if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete
                    || !AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(hopForSpreadGate))
                {
                    continue;
                }

                hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Complete;
                hop.UpdatedAtUtc = nowEnqueue;
                dirty = true;
                continue;
            }

            var triangulationRows = await _contributorBestRtt
                .ListForHopTargetsAsync([hop.HopIp], cancellationToken)
                .ConfigureAwait(false);
            if (AtlasHopDeviceGeoRules.ShouldEnqueueRipeForSpreadGateHop(
                    hopForSpreadGate,
                    triangulationRows,
                    _atlasConfig))
            {
                if (await TrySkipRipeEnqueueUsingStoredSamplesAsync(db, hop, nowEnqueue, cancellationToken)
                        .ConfigureAwait(false))
                {
                    dirty = true;
                    continue;
                }
            }
            else
            {
                if (await TrySkipRipeEnqueueUsingStoredSamplesAsync(db, hop, nowEnqueue, cancellationToken)
                        .ConfigureAwait(false))
                {
                    dirty = true;
                    continue;
                }
            }

            // The new job has no MSM id. That is why the polling pass has to run with submission
            // enabled before a measurement is actually started.
            db.AtlasRipeMeasurements.Add(new AtlasRipeMeasurementEntity
            {
                Id = Guid.NewGuid(),
                PurposeKind = AtlasRipeMeasurementPurposeKind.HopGeolocation,
                TargetIpv4 = hop.HopIp,
                IdAtlasTracerouteHopGeo = hop.Id,
                StatusKind = AtlasRipeMeasurementStatusKind.Queued,
                CreatedAtUtc = nowEnqueue
            });

            // Recorded at once so later candidates with the same address are skipped in this pass.
            activeTargetSet.Add(hop.HopIp);
            var geoRow = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
                .ConfigureAwait(false);
            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(hop, geoRow, nowEnqueue);

            enqueued++;
            dirty = true;
        }

        // One save covers the new jobs and the hop status changes. A pass that changed nothing
        // does not write.
        if (dirty)
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        return enqueued;
    }

    /// <summary>
    /// Returns true when stored data makes a RIPE job unnecessary, and false when the hop should be
    /// queued. It may also change the hop's refinement status, which the caller saves.
    /// </summary>
    private async Task<bool> TrySkipRipeEnqueueUsingStoredSamplesAsync(
        AlreLioDbContext db,
        AtlasTracerouteHopGeoEntity hop,
        DateTime utcNow,
        CancellationToken cancellationToken)
    {
        // When the retriangulation rules block the shortcut, the hop always goes to the queue.
        if (AtlasHopGeoRetriangulationRules.BlocksStoredSampleMeshShortcut(hop))
        {
            return false;
        }

        var geoRow = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
            .ConfigureAwait(false);
        // The skip decision is made on the geo write target, not the hop row itself. A positive
        // answer skips the queue without trying a refinement.
        if (await AtlasHopDeviceGeoRules.ShouldSkipStoredSampleRipeEnqueueAsync(
                db,
                _contributorBestRtt,
                geoRow,
                hop.HopIp,
                _atlasConfig,
                cancellationToken).ConfigureAwait(false))
        {
            return true;
        }

        // Tries to place the hop from stored samples. The flags on the result pick the outcome
        // below.
        var applyStored = await AtlasHopGeoClickHouseTriangulationRefinement.TryApplyStoredSampleRefinementAsync(
                db,
                _contributorBestRtt,
                _tracerouteStore,
                _hopDeviceCluster,
                hop,
                _atlasConfig,
                sourceAgentId: null,
                targetAgentId: null,
                utcNow,
                cancellationToken,
                null,
                _logger)
            .ConfigureAwait(false);

        // An estimate outside the POP RTT band forces a RIPE job. The hop is moved toward in
        // progress first.
        if (applyStored.BlockedByPopRttBand)
        {
            _logger.LogInformation(
                "Atlas hop geo RIPE enqueue required for {HopIp}: stored triangulation estimate violates POP RTT band.",
                hop.HopIp);
            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(
                hop,
                geoRow,
                utcNow);
            return false;
        }

        // Same outcome when the best-probe RTT spread blocks the estimate, but without a log line.
        if (applyStored.BlockedByBestProbeRttSpread)
        {
            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(
                hop,
                geoRow,
                utcNow);
            return false;
        }

        // Too few stored samples means RIPE data is needed.
        if (!applyStored.HasSufficientSamples)
        {
            return false;
        }

        // When nothing was applied, the queue is skipped only if retriangulation is not needed and
        // the refreshed target already has a registered complete estimate.
        if (!applyStored.Applied)
        {
            if (AtlasHopGeoRetriangulationRules.NeedsRetriangulation(hop))
            {
                return false;
            }

            var refresh = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
                .ConfigureAwait(false);
            if (AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(refresh))
            {
                return true;
            }

            return false;
        }

        // Any applied refinement skips the queue. The log line appears only when the result has
        // neither a stable complete mesh estimate nor a Complete refinement status.
        var geoAfterApply = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
            .ConfigureAwait(false);
        if (!AtlasHopDeviceGeoRules.HasStableCompleteMeshRttEstimate(geoAfterApply)
            && geoAfterApply.RefinementStatusKind != AtlasHopRefinementStatusKind.Complete)
        {
            _logger.LogInformation(
                "Atlas hop geo RIPE enqueue skipped for {HopIp}: stored mesh RTT cluster is sufficient for refinement.",
                hop.HopIp);
        }

        return true;
    }
}
