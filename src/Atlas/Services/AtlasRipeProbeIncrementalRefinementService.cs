/*
 * Queues RIPE Atlas measurements from newly seen probes toward traceroute hops and PoP egress
 * addresses that already have a position, so that those positions can be refined. The work is
 * capped by a configured budget minus the refinement measurements already queued or polling. Hop
 * and PoP targets and a map from probe id to landmark id are loaded once. Each probe is then
 * paired with each target in turn, skipping pairs that already have a RIPE RTT sample for that
 * landmark or an unfinished measurement. All new rows go into one context and are saved together,
 * and the synchronous entry point wraps the async one.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

public sealed class AtlasRipeProbeIncrementalRefinementService : IAtlasRipeProbeIncrementalRefinementService
{
    /// <summary>
    /// The factory gives each call its own context, and HasPopRipeSampleAsync opens a separate
    /// short-lived one for its lookup.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly AtlasConfig _atlasConfig;
    /// <summary>
    /// Source of recorded RTT sample batches, used to skip a probe whose landmark has already
    /// contributed a RIPE sample for a target.
    /// </summary>
    private readonly IAtlasTriangulationRttSampleStore _triangulationRttSampleStore;
    private readonly ILogger<AtlasRipeProbeIncrementalRefinementService> _logger;

    public AtlasRipeProbeIncrementalRefinementService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        AtlasConfig atlasConfig,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        ILogger<AtlasRipeProbeIncrementalRefinementService> logger)
    {
        _dbFactory = dbFactory;
        _atlasConfig = atlasConfig;
        _triangulationRttSampleStore = triangulationRttSampleStore;
        _logger = logger;
    }

    public async Task<int> EnqueueMeasurementsForNewProbesAsync(
        IReadOnlyList<AtlasRipeProbeLandmarkNewProbe> newProbes,
        CancellationToken cancellationToken = default)
    {
        // Returns 0 without opening a database context when RIPE is not configured, the feature is
        // switched off, or there are no probes.
        if (!_atlasConfig.IsRipeConfigured || !_atlasConfig.RipeProbeIncrementalRefinementEnabled || newProbes.Count == 0)
        {
            return 0;
        }

        var maxEnqueue = _atlasConfig.RipeProbeIncrementalRefinementMaxMeasurementsPerSync;
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Both refinement purposes share one budget, and only Queued and Polling rows are counted
        // against it.
        var pending = await db.AtlasRipeMeasurements.CountAsync(
            x => (x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoProbeRefinement
                   || x.PurposeKind == AtlasRipeMeasurementPurposeKind.AgentGeo)
                 && (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued
                     || x.StatusKind == AtlasRipeMeasurementStatusKind.Polling),
            cancellationToken).ConfigureAwait(false);
        // For example, a maximum of 50 with 45 pending leaves 5 slots; with 60 pending, Math.Max
        // clamps the result to 0 instead of going negative.
        var slots = Math.Max(0, maxEnqueue - pending);
        if (slots == 0)
        {
            return 0;
        }

        // Both target lists are read once and reused for every probe.
        var hopTargets = await ListHopRefinementTargetsAsync(db, cancellationToken).ConfigureAwait(false);
        var popTargets = await ListPopRefinementTargetsAsync(db, cancellationToken).ConfigureAwait(false);
        if (hopTargets.Count == 0 && popTargets.Count == 0)
        {
            return 0;
        }

        // Landmarks are the active, undeleted reference targets sourced from RIPE probes, and each
        // must have an external id to map back to a probe.
        var landmarks = await db.AtlasGeoReferenceTargets.AsNoTracking()
            .Where(x => x.SourceKind == AtlasGeoReferenceSourceKind.RipeProbe && x.IsActive && x.DeletedAt == null)
            .Where(x => x.ExternalId != null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // An external id that fails to parse maps to 0 and is filtered out. ToDictionary throws if
        // two rows parse to the same probe id.
        var landmarkIdByProbeId = landmarks
            .Select(row => (row, probeId: AtlasRipeProbeLandmarkExternalId.TryParse(row.ExternalId, out var id) ? id : 0))
            .Where(x => x.probeId > 0)
            .ToDictionary(x => x.probeId, x => x.row.Id);

        var enqueued = 0;
        // A single timestamp is stamped on every row created in this run.
        var now = DateTime.UtcNow;
        foreach (var probe in newProbes)
        {
            // The slot check is repeated in the outer loop and in both inner loops, so enqueuing
            // stops as soon as the budget is used up, even mid-probe.
            if (enqueued >= slots)
            {
                break;
            }

            // The probe must pass the landmark eligibility rules and have a landmark row, because
            // RTT samples are keyed by landmark id rather than by probe id.
            if (!AtlasGeoReferenceTargetRequirements.IsEligibleLandmark(probe.Hostname, probe.Ipv4, null)
                || !landmarkIdByProbeId.TryGetValue(probe.ProbeId, out var landmarkId))
            {
                continue;
            }

            foreach (var hop in hopTargets)
            {
                if (enqueued >= slots)
                {
                    break;
                }

                // Relevance is decided from the probe, the hop and the config. The hop IP must
                // also be a public routable IPv4 address.
                if (!AtlasRipeProbeTargetRelevance.IsProbeRelevantToHopTarget(probe, hop, _atlasConfig)
                    || !AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(hop.HopIp))
                {
                    continue;
                }

                // Calls the sample store once per probe-and-hop pair.
                if (await HasHopRipeSampleAsync(hop.HopIp, landmarkId, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                // This query reads only saved rows, so rows added earlier in this same run are not
                // visible to it.
                if (await HasPendingMeasurementAsync(db, hop.HopIp, probe.ProbeId, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                // Hop measurements keep the hop geo row id so that results can be tied back to
                // that row.
                db.AtlasRipeMeasurements.Add(new AtlasRipeMeasurementEntity
                {
                    Id = Guid.NewGuid(),
                    PurposeKind = AtlasRipeMeasurementPurposeKind.HopGeoProbeRefinement,
                    TargetIpv4 = hop.HopIp,
                    IdAtlasTracerouteHopGeo = hop.Id,
                    RequestedProbeId = probe.ProbeId,
                    StatusKind = AtlasRipeMeasurementStatusKind.Queued,
                    CreatedAtUtc = now
                });
                enqueued++;
            }

            // Runs after the hop loop, so hops take slots first when the budget is tight.
            foreach (var pop in popTargets)
            {
                if (enqueued >= slots)
                {
                    break;
                }

                // PoP egress addresses use a different public-routability check from the one used
                // for hops.
                if (!AtlasRipeProbeTargetRelevance.IsProbeRelevantToPopTarget(probe, pop, _atlasConfig)
                    || !RipeAtlasTargetIpv4Policy.IsPublicRoutable(pop.PublicEgressIpv4))
                {
                    continue;
                }

                if (await HasPopRipeSampleAsync(pop.PopId, landmarkId, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                if (await HasPendingMeasurementAsync(db, pop.PublicEgressIpv4, probe.ProbeId, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                // PoP measurements use the AgentGeo purpose and carry the representative agent's
                // id in place of a hop row id.
                db.AtlasRipeMeasurements.Add(new AtlasRipeMeasurementEntity
                {
                    Id = Guid.NewGuid(),
                    PurposeKind = AtlasRipeMeasurementPurposeKind.AgentGeo,
                    TargetIpv4 = pop.PublicEgressIpv4,
                    IdAgent = pop.AgentId,
                    RequestedProbeId = probe.ProbeId,
                    StatusKind = AtlasRipeMeasurementStatusKind.Queued,
                    CreatedAtUtc = now
                });
                enqueued++;
            }
        }

        if (enqueued > 0)
        {
            // A single save persists every queued row, so if it throws, none of this run's rows
            // are written.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            _logger.LogInformation("Enqueued {Count} incremental RIPE probe refinement measurement(s).", enqueued);
        }

        return enqueued;
    }

    /// <summary>
    /// Fetches the contributor batches for this one hop IP and returns true if any batch is from
    /// the ripe source for this landmark. The comparison is ordinal, so case must match.
    /// </summary>
    private async Task<bool> HasHopRipeSampleAsync(string hopIp, Guid landmarkId, CancellationToken cancellationToken)
    {
        var batches = await _triangulationRttSampleStore.ListHopContributorBatchesAsync([hopIp], cancellationToken)
            .ConfigureAwait(false);
        return batches.Any(b => string.Equals(b.ProbeSourceKind, "ripe", StringComparison.Ordinal)
                                && b.LandmarkId == landmarkId);
    }

    /// <summary>
    /// Collects the distinct agents linked to the PoP through mesh profiles and passes them with
    /// the PoP id to the store, then matches on landmark and ripe source as for hops.
    /// </summary>
    private async Task<bool> HasPopRipeSampleAsync(Guid popId, Guid landmarkId, CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var agentIds = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.IdAtlasPop == popId)
            .Select(x => x.IdAgent)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var batches = await _triangulationRttSampleStore.ListPopContributorBatchesAsync(popId, agentIds, cancellationToken)
            .ConfigureAwait(false);
        return batches.Any(b => b.LandmarkId == landmarkId
                                && string.Equals(b.ProbeSourceKind, "ripe", StringComparison.Ordinal));
    }

    /// <summary>
    /// Treats a measurement as pending when it has the same target IP and probe, either refinement
    /// purpose, and any status other than Completed or Failed.
    /// </summary>
    private static async Task<bool> HasPendingMeasurementAsync(
        AlreLioDbContext db,
        string targetIpv4,
        int probeId,
        CancellationToken cancellationToken)
    {
        return await db.AtlasRipeMeasurements.AsNoTracking()
            .AnyAsync(
                x => x.TargetIpv4 == targetIpv4
                     && x.RequestedProbeId == probeId
                     && (x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoProbeRefinement
                         || x.PurposeKind == AtlasRipeMeasurementPurposeKind.AgentGeo)
                     && x.StatusKind != AtlasRipeMeasurementStatusKind.Completed
                     && x.StatusKind != AtlasRipeMeasurementStatusKind.Failed,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Selects hops that have coordinates and a refinement status of Complete or InProgress. The
    /// null-forgiving accesses rely on the coordinate filter.
    /// </summary>
    private static async Task<IReadOnlyList<HopIncrementalRefinementTarget>> ListHopRefinementTargetsAsync(
        AlreLioDbContext db,
        CancellationToken cancellationToken)
    {
        var rows = await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => x.Latitude != null && x.Longitude != null)
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete
                        || x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows.Select(x => new HopIncrementalRefinementTarget(
                x.Id,
                x.HopIp,
                x.Latitude!.Value,
                x.Longitude!.Value,
                x.CountryCode,
                x.GeoRadiusKm))
            .ToList();
    }

    /// <summary>
    /// Selects PoPs that have been triangulated and have an estimated position. A PoP is dropped
    /// while a RIPE bootstrap is running for it, or when no representative can be resolved.
    /// </summary>
    private static async Task<IReadOnlyList<PopIncrementalRefinementTarget>> ListPopRefinementTargetsAsync(
        AlreLioDbContext db,
        CancellationToken cancellationToken)
    {
        var pops = await db.AtlasPops.AsNoTracking()
            .Where(x => x.GeoTriangulatedAtUtc != null && x.EstimatedLatitude != null && x.EstimatedLongitude != null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (pops.Count == 0)
        {
            return [];
        }

        // Running bootstraps are read once, before the loop, into a set for lookup.
        var runningBootstrapPopIds = await ListPopIdsWithRunningRipeBootstrapAsync(db, cancellationToken)
            .ConfigureAwait(false);
        var targets = new List<PopIncrementalRefinementTarget>();
        foreach (var pop in pops)
        {
            if (runningBootstrapPopIds.Contains(pop.Id))
            {
                continue;
            }

            // Resolves the representative once per PoP, and its public IPv4 becomes the
            // measurement target.
            var representative = await AtlasPopPathTracePlanService.TryResolveRepresentativeAsync(
                    db,
                    pop.Id,
                    cancellationToken)
                .ConfigureAwait(false);
            if (representative is null)
            {
                continue;
            }

            targets.Add(new PopIncrementalRefinementTarget(
                pop.Id,
                representative.AgentId,
                representative.PublicIpv4,
                pop.EstimatedLatitude!.Value,
                pop.EstimatedLongitude!.Value,
                pop.CountryCode,
                pop.GeoRadiusKm));
        }

        return targets;
    }

    /// <summary>
    /// Reads the payloads of running triangulate tasks and returns the PoP ids whose RIPE workflow
    /// status is exactly "running".
    /// </summary>
    private static async Task<HashSet<Guid>> ListPopIdsWithRunningRipeBootstrapAsync(
        AlreLioDbContext db,
        CancellationToken cancellationToken)
    {
        var taskRows = await db.Tasks.AsNoTracking()
            .Where(t => t.TaskType == "atlas.geo.triangulate" && t.Status == AlreLioTaskStatus.Running)
            .Select(t => t.PayloadJson)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var popIds = new HashSet<Guid>();
        foreach (var payloadJson in taskRows)
        {
            AtlasGeoTriangulateTaskPayload payload;
            try
            {
                // A payload that throws InvalidOperationException while deserializing is skipped,
                // and other exceptions propagate.
                payload = AtlasGeoTriangulateTaskPayload.Deserialize(payloadJson);
            }
            catch (InvalidOperationException)
            {
                continue;
            }

            // Only PoP-targeted payloads with a non-empty PoP id are kept.
            if (!payload.IsPopTarget || payload.IdAtlasPop is null || payload.IdAtlasPop == Guid.Empty)
            {
                continue;
            }

            if (string.Equals(payload.RipeWorkflowStatus, "running", StringComparison.Ordinal))
            {
                popIds.Add(payload.IdAtlasPop.Value);
            }
        }

        return popIds;
    }

    /// <summary>
    /// Blocking entry point that runs the async method through SyncOverAsync and returns the same
    /// count.
    /// </summary>
    public int EnqueueMeasurementsForNewProbes(
        IReadOnlyList<AtlasRipeProbeLandmarkNewProbe> newProbes,
        CancellationToken cancellationToken = default)
    {
        return SyncOverAsync.Run(() => EnqueueMeasurementsForNewProbesAsync(newProbes, cancellationToken));
    }
}
