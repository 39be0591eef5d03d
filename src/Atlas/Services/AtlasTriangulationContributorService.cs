/*
 * Builds the triangulation contributor lists for a POP target or for a traceroute hop target. For
 * a POP it loads the POP row, fetches its best-RTT rows and hands them to the shared list builder.
 * For a hop it checks for an IPv4 address and gathers every hop IP linked through a canonical
 * hop-geo row. When no geo row exists it may add one alternate IP from the RTT sample store, then
 * builds contributors from best-RTT rows across all those IPs. It also looks for an open
 * triangulation task or a polling RIPE measurement, may move the hop's refinement status from
 * NotNeeded to Pending, and computes an RTT feasible region when the status or the contributor
 * kinds allow it.
 */
using System.Net;
using AlreLio.Data;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Keeps no state of its own beyond the injected services, and each public call opens and disposes
/// its own DbContext.
/// </summary>
public sealed class AtlasTriangulationContributorService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    IAtlasTriangulationContributorBestRttService contributorBestRtt,
    IAtlasTriangulationRttSampleStore rttSampleStore,
    IAtlasHopDeviceClusterService hopDeviceCluster,
    AtlasConfig atlasConfig)
    : IAtlasTriangulationContributorService
{
    public async Task<AtlasTriangulationContributorsResponse> ListForPopAsync(
        Guid idAtlasPop,
        CancellationToken cancellationToken = default)
    {
        // An empty id is rejected before any database context is opened.
        if (idAtlasPop == Guid.Empty)
        {
            throw new ArgumentException("POP record ID is required.", nameof(idAtlasPop));
        }

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // A missing POP throws KeyNotFoundException, so best-RTT rows are only fetched for a POP
        // that exists.
        var pop = await db.AtlasPops
                       .AsNoTracking()
                       .FirstOrDefaultAsync(x => x.Id == idAtlasPop, cancellationToken)
                       .ConfigureAwait(false)
                   ?? throw new KeyNotFoundException("POP not found.");

        var bestRows = await contributorBestRtt
            .ListForPopTargetAsync(idAtlasPop, cancellationToken)
            .ConfigureAwait(false);

        var contributors = await AtlasTriangulationContributorListBuilder
            .BuildForPopTargetAsync(db, bestRows, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // The aggregation window is copied from configuration into the response; it is not applied
        // in this method.
        return new AtlasTriangulationContributorsResponse
        {
            TargetKind = "pop",
            IdAtlasPop = pop.Id,
            PopName = pop.Name,
            AggregationWindowHours = atlasConfig.TriangulationAggregationWindowHours,
            Contributors = contributors
        };
    }

    public async Task<AtlasTriangulationContributorsResponse> ListForHopAsync(
        string hopIp,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(hopIp))
        {
            throw new ArgumentException("Hop IP is required.");
        }

        var trimmedHopIp = hopIp.Trim();
        // An address that parses but is IPv6 is rejected along with unparseable input.
        if (!IPAddress.TryParse(trimmedHopIp, out var parsedHopIp) ||
            parsedHopIp.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new ArgumentException("Hop IP must be a valid IPv4 address.");
        }

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var lookup = await BuildHopLookupAsync(db, trimmedHopIp, cancellationToken).ConfigureAwait(false);
        var hopGeo = lookup.EffectiveHopGeo;
        var contributorHopIps = lookup.HopIps.ToList();
        string? probeDataHopIp = null;

        // EffectiveHopGeo is null only when no hop-geo row matches the IP, and in that case the
        // lookup holds just the requested IP, so this branch runs only for hops with no stored
        // geo.
        if (lookup.EffectiveHopGeo is null && contributorHopIps.Count == 1)
        {
            var alternateHopIps = await rttSampleStore
                .FindAlternateHopTargetIpsByLastTwoOctetsAsync(trimmedHopIp, cancellationToken)
                .ConfigureAwait(false);

            // Only the first alternate that is neither the requested IP nor already listed is
            // used; the loop breaks after it, so at most one alternate and its linked IPs are
            // added.
            foreach (var alternateHopIp in alternateHopIps)
            {
                if (string.Equals(alternateHopIp, trimmedHopIp, StringComparison.Ordinal) ||
                    contributorHopIps.Contains(alternateHopIp))
                {
                    continue;
                }

                contributorHopIps.Add(alternateHopIp);
                // Records which alternate IP supplied the probe data so the response can report it
                // next to the requested hop.
                probeDataHopIp = alternateHopIp;
                var alternateLookup = await BuildHopLookupAsync(db, alternateHopIp, cancellationToken).ConfigureAwait(false);
                // hopGeo is always null on entry to this branch, so this takes the alternate's
                // stored geo if it has one.
                hopGeo ??= alternateLookup.EffectiveHopGeo;
                foreach (var linkedHopIp in alternateLookup.HopIps)
                {
                    if (!contributorHopIps.Contains(linkedHopIp))
                    {
                        contributorHopIps.Add(linkedHopIp);
                    }
                }

                break;
            }
        }

        // The measurement IP is resolved from the requested IP, not the alternate, and only when
        // some stored geo was found; otherwise the trimmed IP is used as is.
        var measurementHopIp = trimmedHopIp;
        if (hopGeo is not null)
        {
            measurementHopIp = await hopDeviceCluster
                .ResolveMeasurementHopIpAsync(db, trimmedHopIp, cancellationToken)
                .ConfigureAwait(false);
        }

        var bestRows = await contributorBestRtt
            .ListForHopTargetsAsync(contributorHopIps, cancellationToken)
            .ConfigureAwait(false);

        var contributors = await AtlasTriangulationContributorListBuilder
            .BuildForHopTargetAsync(db, bestRows, cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // Takes the larger of the stored geo sample count and the summed contributor counts; for
        // example a stored 12 against rows of 5 and 9 yields 14.
        var storedSampleCount = hopGeo?.SampleCount ?? 0;
        var contributorSamples = CountStoredSamples(bestRows);
        if (contributorSamples > storedSampleCount)
        {
            storedSampleCount = contributorSamples;
        }

        Guid? ripeGeoTaskId = null;
        string? ripeHopGeoMeasurementStage = null;

        if (atlasConfig.IsRipeConfigured)
        {
            // Matches an open "atlas.geo.triangulate" task whose payload targets the measurement
            // IP exactly and is flagged as a hop target.
            ripeGeoTaskId = await AlreLioOpenTaskLookup.FindOpenTaskIdAsync<AtlasGeoTriangulateTaskPayload>(
                    db,
                    "atlas.geo.triangulate",
                    payload => string.Equals(payload.TargetIpv4, measurementHopIp, StringComparison.Ordinal) &&
                               payload.IsHopTarget,
                    AtlasGeoTriangulateTaskPayload.Deserialize,
                    cancellationToken)
                .ConfigureAwait(false);

            if (ripeGeoTaskId is null)
            {
                // Checked only when no open task exists; projecting to a nullable enum makes an
                // absent row come back as null rather than the enum's default value.
                var activeMeasurementStatus = await db.AtlasRipeMeasurements
                    .AsNoTracking()
                    .Where(
                        x => x.DeletedAt == null &&
                             x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeolocation &&
                             x.TargetIpv4 == measurementHopIp &&
                             x.StatusKind == AtlasRipeMeasurementStatusKind.Polling)
                    .OrderByDescending(x => x.CreatedAtUtc)
                    .Select(x => (AtlasRipeMeasurementStatusKind?)x.StatusKind)
                    .FirstOrDefaultAsync(cancellationToken)
                    .ConfigureAwait(false);

                if (activeMeasurementStatus == AtlasRipeMeasurementStatusKind.Polling)
                {
                    ripeHopGeoMeasurementStage = "polling";
                }
            }
        }

        // Starts from the effective geo row's status, which is replaced below by the write
        // target's status whenever the primary row still loads.
        var refinementStatus = hopGeo?.RefinementStatusKind;
        if (lookup.PrimaryHopGeoId is { } primaryHopGeoId)
        {
            // Loaded with tracking, unlike the lookup queries, because the resolved write target
            // may be changed and saved through this context.
            var headRow = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.Id == primaryHopGeoId, cancellationToken)
                .ConfigureAwait(false);

            if (headRow is not null)
            {
                var geoWriteTarget = await AtlasHopDeviceGeoRules
                    .ResolveGeoWriteTargetAsync(db, headRow, cancellationToken)
                    .ConfigureAwait(false);

                // When a task or a polling measurement is in flight but the write target says
                // NotNeeded, the status is raised to Pending and saved right away.
                if ((ripeGeoTaskId.HasValue || ripeHopGeoMeasurementStage is not null) &&
                    geoWriteTarget.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded)
                {
                    geoWriteTarget.RefinementStatusKind = AtlasHopRefinementStatusKind.Pending;
                    geoWriteTarget.UpdatedAtUtc = DateTime.UtcNow;
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }

                refinementStatus = geoWriteTarget.RefinementStatusKind;
            }
        }

        var rttFeasibleRegion = BuildRttFeasibleRegionResponse(
            contributors,
            refinementStatus,
            hopGeo);

        return new AtlasTriangulationContributorsResponse
        {
            TargetKind = "traceroute_hop",
            HopIp = trimmedHopIp,
            ProbeDataHopIp = probeDataHopIp,
            RefinementStatusKind = refinementStatus,
            Hostname = hopGeo?.Hostname,
            City = hopGeo?.City,
            CountryCode = hopGeo?.CountryCode,
            StoredLatitude = hopGeo?.Latitude,
            StoredLongitude = hopGeo?.Longitude,
            StoredResolvedAtUtc = hopGeo?.ResolvedAtUtc,
            StoredSampleCount = storedSampleCount,
            RipeGeoTaskId = ripeGeoTaskId,
            RipeConfigured = atlasConfig.IsRipeConfigured,
            RipeHopGeoMeasurementStage = ripeHopGeoMeasurementStage,
            RttFeasibleRegion = rttFeasibleRegion,
            AggregationWindowHours = atlasConfig.TriangulationAggregationWindowHours,
            Contributors = contributors
        };
    }

    /// <summary>
    /// Passes stored coordinates as hints only for Complete or NotNeeded status, and returns null
    /// unless that status holds or every usable contributor is a path-trace hop; for example,
    /// Pending with mixed kinds yields no region.
    /// </summary>
    private static AtlasRttFeasibleRegionResponse? BuildRttFeasibleRegionResponse(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> liveContributors,
        AtlasHopRefinementStatusKind? refinementStatus,
        AtlasTracerouteHopGeoEntity? hopGeo)
    {
        double? storedHintLat = null;
        double? storedHintLon = null;
        if (refinementStatus is AtlasHopRefinementStatusKind.Complete
            or AtlasHopRefinementStatusKind.NotNeeded)
        {
            storedHintLat = hopGeo?.Latitude;
            storedHintLon = hopGeo?.Longitude;
        }

        var hasOnlyPathTraceContributors = HasOnlyPathTraceContributorsWithCoordinates(liveContributors);

        // The outlier count is discarded here.
        var (liveRegion, _) = TryComputeRttFeasibleRegionWithOutliers(
            liveContributors,
            storedHintLat,
            storedHintLon,
            refinementStatus is AtlasHopRefinementStatusKind.Complete
                or AtlasHopRefinementStatusKind.NotNeeded ||
            hasOnlyPathTraceContributors);

        return liveRegion;
    }

    /// <summary>
    /// Returns null without computing when not allowed; the outlier count is always returned as
    /// zero.
    /// </summary>
    private static (AtlasRttFeasibleRegionResponse? Response, int OutlierCount)
        TryComputeRttFeasibleRegionWithOutliers(
            IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors,
            double? hintLatitude,
            double? hintLongitude,
            bool allowWhenNoHopRefinement = true)
    {
        if (!allowWhenNoHopRefinement)
        {
            return (null, 0);
        }

        var result = AtlasHopGeoRttFeasibleRegion.ComputeBestAnchoredFromContributors(
            contributors,
            hintLatitude,
            hintLongitude);

        var response = AtlasHopGeoRttFeasibleRegion.ToResponse(result);

        return (response, 0);
    }

    /// <summary>
    /// Contributors without both observer coordinates or with RTT at or below zero are ignored. The
    /// loop returns false at the first usable contributor of another kind, and also returns false
    /// when none are usable, including for an empty list.
    /// </summary>
    private static bool HasOnlyPathTraceContributorsWithCoordinates(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors)
    {
        var hasPathTrace = false;
        foreach (var contributor in contributors)
        {
            if (contributor.ObserverLatitude is null ||
                contributor.ObserverLongitude is null ||
                contributor.RttMs <= 0)
            {
                continue;
            }

            hasPathTrace = true;
            if (!string.Equals(contributor.SampleKind, "path_trace_hop", StringComparison.Ordinal))
            {
                return false;
            }
        }

        return hasPathTrace;
    }

    /// <summary>
    /// Resolves a hop IP to its hop-geo group: the requested row, its canonical row and every row
    /// pointing at that canonical row.
    /// </summary>
    private static async Task<HopGeoContributorLookup> BuildHopLookupAsync(
        AlreLioDbContext db,
        string requestedHopIp,
        CancellationToken cancellationToken)
    {
        var primary = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.HopIp == requestedHopIp, cancellationToken)
            .ConfigureAwait(false);

        if (primary is null)
        {
            // With no row, the group is just the requested IP with no primary id, no geo and no
            // row ids.
            return new HopGeoContributorLookup(
                requestedHopIp,
                null,
                null,
                [requestedHopIp],
                Array.Empty<Guid>());
        }

        // A row with no canonical link is treated as its own canonical row.
        var canonicalId = primary.IdCanonicalTracerouteHopGeo ?? primary.Id;
        // Fetches the canonical row plus every sibling that names it as canonical.
        var linkedRows = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .Where(x => x.Id == canonicalId || x.IdCanonicalTracerouteHopGeo == canonicalId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Both sets are seeded with the requested IP and primary id so these stay present even if
        // the linked query does not return the primary row; ordinal comparison avoids case-folding
        // IP strings.
        var hopIps = new HashSet<string>(StringComparer.Ordinal) { requestedHopIp };
        var rowIds = new HashSet<Guid> { primary.Id };
        AtlasTracerouteHopGeoEntity? canonicalRow = null;

        foreach (var row in linkedRows)
        {
            hopIps.Add(row.HopIp);
            rowIds.Add(row.Id);
            if (row.Id == canonicalId)
            {
                canonicalRow = row;
            }
        }

        // Falls back to the primary row when the canonical row is not among the fetched rows.
        canonicalRow ??= primary;

        // The primary row is preferred when it has both coordinates; otherwise the canonical row
        // supplies the geo.
        var effectiveHopGeo = primary.Latitude is not null && primary.Longitude is not null
            ? primary
            : canonicalRow;

        return new HopGeoContributorLookup(
            requestedHopIp,
            primary.Id,
            effectiveHopGeo,
            hopIps.ToList(),
            rowIds.ToList());
    }

    /// <summary>
    /// Sums SampleCountTotal over every best-RTT row, giving 0 for an empty list.
    /// </summary>
    private static int CountStoredSamples(
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows)
    {
        var total = 0;
        foreach (var row in bestRows)
        {
            total += row.SampleCountTotal;
        }

        return total;
    }
}
