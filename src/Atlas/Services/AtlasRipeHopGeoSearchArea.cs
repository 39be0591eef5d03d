/*
 * Builds a geographic search area for a traceroute hop or PoP target from stored best-RTT
 * contributor samples, falling back to the hop's own registered estimate when no samples are
 * usable. The workflow entry points fetch best rows, load them as contributor list items from the
 * database and keep the ones eligible for the feasible region. Rows tied within 0.5 ms of the
 * first eligible row then give an inverse-RTT-weighted center and a bounding box that is the union
 * of each contributor's feasible disk. The resulting record answers country-narrowing and anchor
 * queries for RIPE refinement, and prefers its leading contributors over catalog probes for those
 * queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Immutable search area: a bounding box, a center, a coarse radius, an optional preferred country
/// and, when built from samples, the located contributors that shaped it. Areas built from a hop
/// estimate carry no contributors.
/// </summary>
internal sealed record AtlasRipeHopGeoSearchArea(
    AtlasRipeGeographicBoundingBox BoundingBox,
    double CenterLatitude,
    double CenterLongitude,
    double EffectiveRadiusKm,
    string? PreferredCountryCode,
    IReadOnlyList<AtlasTriangulationContributorListItemResponse>? LeadingContributors = null)
{
    /// <summary>
    /// Mesh contributors whose RTT lies within this many milliseconds of the best median are
    /// removed by ExcludeSpreadGateBestMeshContributors.
    /// </summary>
    private const double SpreadGateBestMeshExclusionToleranceMs = 0.5;
    /// <summary>
    /// Rows count as tied with the best when their RTT is at most this much above it. For example,
    /// a best of 12.0 ms admits rows up to 12.5 ms.
    /// </summary>
    private const double BestRttTieMarginMs = 0.5;

    internal AtlasRipeGeographicBoundingBox ToRefinementBoundingBox(double paddingKm)
    {
        // The negated comparison also catches NaN, so zero, negative or NaN padding all return the
        // unpadded box.
        if (!(paddingKm > 0d))
        {
            return BoundingBox;
        }

        return BoundingBox.Expand(paddingKm);
    }

    internal IReadOnlyList<string> ListLeadingCountriesFromCatalog(
        IReadOnlyDictionary<int, RipeAtlasProbeRecord> catalogByProbeId,
        int leadingCountryCount)
    {
        return AtlasRipeCountryNarrowing.ListLeadingCountriesFromCatalogInBoundingBox(
            catalogByProbeId,
            BoundingBox,
            CenterLatitude,
            CenterLongitude,
            leadingCountryCount,
            PreferredCountryCode);
    }

    internal IReadOnlyList<string> ListLeadingCountriesFromContributors(int leadingCountryCount)
    {
        return AtlasRipeCountryNarrowing.ListLeadingCountriesFromContributors(
            LeadingContributors ?? Array.Empty<AtlasTriangulationContributorListItemResponse>(),
            leadingCountryCount,
            PreferredCountryCode);
    }

    /// <summary>
    /// Country leaders for RIPE refinement in lowest-RTT contributor order (rank 1 = best observer, then rank 2, …).
    /// Prefers the leading contributors over landmark catalog ranking; falls back to catalog when contributors are absent.
    /// </summary>
    internal IReadOnlyList<string> ListLeadingCountriesForRefinement(
        IReadOnlyDictionary<int, RipeAtlasProbeRecord>? catalogByProbeId,
        int leadingCountryCount)
    {
        // Contributors win when present, but an empty country result from them falls through to
        // the catalog instead of being returned.
        if (LeadingContributors is { Count: > 0 })
        {
            var fromContributors = ListLeadingCountriesFromContributors(leadingCountryCount);
            if (fromContributors.Count > 0)
            {
                return fromContributors;
            }
        }

        if (catalogByProbeId is { Count: > 0 })
        {
            return ListLeadingCountriesFromCatalog(catalogByProbeId, leadingCountryCount);
        }

        // Neither source has data, so the caller gets no countries.
        return Array.Empty<string>();
    }

    internal (double Latitude, double Longitude) ComputeAnchorFromLeadingContributors()
    {
        if (LeadingContributors is not { Count: > 0 })
        {
            // Areas built from a hop estimate have no contributors, so the anchor is the stored
            // center.
            return (CenterLatitude, CenterLongitude);
        }

        return AtlasRipeProbeRanking.ComputeInverseRttWeightedCentroidFromContributors(LeadingContributors);
    }

    internal IReadOnlyList<string> FilterCountries(
        IReadOnlyDictionary<int, RipeAtlasProbeRecord> catalogByProbeId,
        IReadOnlyList<string> countryCodes)
    {
        // An empty list is returned as the same instance without scanning the catalog.
        if (countryCodes.Count == 0)
        {
            return countryCodes;
        }

        // Keeps only countries that have at least one catalog probe inside the box, preserving the
        // input order.
        var filtered = countryCodes
            .Where(country => CatalogHasConnectedProbeInBoundingBox(catalogByProbeId, country))
            .ToList();

        // If no country passes the check, the unfiltered list is returned so that callers never
        // lose every candidate.
        return filtered.Count > 0 ? filtered : countryCodes;
    }

    private bool CatalogHasConnectedProbeInBoundingBox(
        IReadOnlyDictionary<int, RipeAtlasProbeRecord> catalogByProbeId,
        string countryCode)
    {
        // Scans every catalog probe for each country, so the cost is countries times probes.
        return catalogByProbeId.Values.Any(probe =>
        {
            var normalized = RipeAtlasCountryCodePolicy.Normalize(probe.CountryCode);
            // Probes whose country code does not normalize are ignored. The comparison with the
            // requested code is case-insensitive.
            if (normalized is null || !normalized.Equals(countryCode, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return BoundingBox.Contains(probe.Latitude, probe.Longitude);
        });
    }

    internal bool Contains(double latitude, double longitude) =>
        BoundingBox.Contains(latitude, longitude);

    internal static AtlasRipeHopGeoSearchArea? TryFromHopEstimate(AtlasTracerouteHopGeoEntity hop)
    {
        // Coordinates, radius and country come from the write target chosen by the device geo
        // rules, not directly from the hop fields.
        var writeTarget = AtlasHopDeviceGeoRules.ResolveGeoWriteTarget(hop);
        // Missing latitude, longitude or radius, coordinates outside the valid range, or a radius
        // of zero or less all yield no area.
        if (writeTarget.Latitude is not { } latitude ||
            writeTarget.Longitude is not { } longitude ||
            writeTarget.GeoRadiusKm is not { } radiusKm ||
            !IsFiniteCoordinate(latitude, longitude) ||
            radiusKm <= 0d)
        {
            return null;
        }

        // A single seed point with the hop's radius defines the box, and that radius becomes the
        // effective radius.
        var bounds = AtlasRipeGeographicBoundingBox.FromSeedCoordinates([(latitude, longitude)], radiusKm);
        return new AtlasRipeHopGeoSearchArea(
            bounds,
            latitude,
            longitude,
            radiusKm,
            writeTarget.CountryCode);
    }

    internal static async Task<AtlasRipeHopGeoSearchArea?> TryComputeFromStoredSamplesAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        string hopIp,
        AtlasTracerouteHopGeoEntity? hop,
        AtlasConfig atlasConfig,
        CancellationToken cancellationToken)
    {
        // A blank hop IP yields null without querying the store. Otherwise the IP is trimmed
        // before the lookup.
        if (string.IsNullOrWhiteSpace(hopIp))
        {
            return null;
        }

        var bestRows = await contributorBestRtt.ListForHopTargetsAsync([hopIp.Trim()], cancellationToken)
            .ConfigureAwait(false);

        return await TryComputeFromContributorBestRowsAsync(
                db,
                bestRows,
                hop,
                atlasConfig,
                cancellationToken)
            .ConfigureAwait(false);
    }

    internal static async Task<IReadOnlyList<AtlasTriangulationContributorBestRttRow>> ListBestRowsForPopRepresentativeSearchAreaAsync(
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        Guid idAtlasPop,
        string? representativePublicIpv4,
        CancellationToken cancellationToken)
    {
        // An empty PoP id or a blank representative IP returns no rows.
        if (idAtlasPop == Guid.Empty ||
            string.IsNullOrWhiteSpace(representativePublicIpv4))
        {
            return Array.Empty<AtlasTriangulationContributorBestRttRow>();
        }

        var hopRows = await contributorBestRtt
            .ListForHopTargetsAsync([representativePublicIpv4.Trim()], cancellationToken)
            .ConfigureAwait(false);

        // Rows measured against the representative IP as a hop target take precedence. PoP-target
        // rows are used only when there are none.
        if (hopRows.Count > 0)
        {
            return hopRows;
        }

        var popRows = await contributorBestRtt
            .ListForPopTargetAsync(idAtlasPop, cancellationToken)
            .ConfigureAwait(false);

        return SelectPopMeshClusterForSearchArea(popRows);
    }

    /// <summary>
    /// Picks the tight cluster of fastest mesh rows. For example, mesh RTTs of 3.0, 4.5, 5.1 and
    /// 9.0 ms give a threshold of 5.0 ms, so only 3.0 and 4.5 are returned, sorted ascending. At
    /// most 24 rows are kept.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationContributorBestRttRow> SelectPopMeshClusterForSearchArea(
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> popTargetRows)
    {
        if (popTargetRows.Count == 0)
        {
            return Array.Empty<AtlasTriangulationContributorBestRttRow>();
        }

        var meshCandidates = popTargetRows
            .Where(r => string.Equals(r.ProbeSourceKind, "mesh", StringComparison.Ordinal))
            .ToList();
        // Rows from other probe source kinds are dropped entirely, so PoP rows without any mesh
        // source give an empty result.
        if (meshCandidates.Count == 0)
        {
            return Array.Empty<AtlasTriangulationContributorBestRttRow>();
        }

        var minRttMs = meshCandidates.Min(r => r.BestRttMs);
        return meshCandidates
            .Where(r => r.BestRttMs <= minRttMs + 2d)
            .OrderBy(r => r.BestRttMs)
            .Take(24)
            .ToList();
    }

    internal static async Task<AtlasRipeHopGeoSearchArea?> ResolveForPopRepresentativeWorkflowAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        Guid idAtlasPop,
        string? representativePublicIpv4,
        AtlasTracerouteHopGeoEntity? hop,
        AtlasConfig atlasConfig,
        CancellationToken cancellationToken)
    {
        var bestRows = await ListBestRowsForPopRepresentativeSearchAreaAsync(
                contributorBestRtt,
                idAtlasPop,
                representativePublicIpv4,
                cancellationToken)
            .ConfigureAwait(false);

        // Samples come first. The hop estimate is consulted only when the samples produce no area.
        var fromContributors = await TryComputeFromContributorBestRowsAsync(
                db,
                bestRows,
                hop,
                atlasConfig,
                cancellationToken)
            .ConfigureAwait(false);
        if (fromContributors is not null)
        {
            return fromContributors;
        }

        // The fallback requires a registered complete estimate, and TryFromHopEstimate can still
        // return null.
        if (hop is not null && AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(hop))
        {
            return TryFromHopEstimate(hop);
        }

        return null;
    }

    /// <summary>
    /// Merges two row sets by contributor identity and keeps the lowest RTT for each identity. On
    /// equal RTT the earlier row wins, so primary rows beat secondary ones.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationContributorBestRttRow> MergeContributorBestRttRows(
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> primary,
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> secondary)
    {
        // When either list is empty, the other is returned as is, so duplicates within that single
        // list are not collapsed.
        if (primary.Count == 0)
        {
            return secondary;
        }

        if (secondary.Count == 0)
        {
            return primary;
        }

        // The result comes from the dictionary's values and is not sorted by RTT.
        var byKey = new Dictionary<ContributorBestRttKey, AtlasTriangulationContributorBestRttRow>();
        foreach (var row in primary.Concat(secondary))
        {
            var key = ContributorBestRttKey.From(row);
            if (!byKey.TryGetValue(key, out var existing) || row.BestRttMs < existing.BestRttMs)
            {
                byKey[key] = row;
            }
        }

        return byKey.Values.ToList();
    }

    private static async Task<AtlasRipeHopGeoSearchArea?> TryComputeFromContributorBestRowsAsync(
        AlreLioDbContext db,
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows,
        AtlasTracerouteHopGeoEntity? hop,
        AtlasConfig atlasConfig,
        CancellationToken cancellationToken)
    {
        // Any empty stage returns null, which lets the workflows fall back to the hop estimate.
        if (bestRows.Count == 0)
        {
            return null;
        }

        var contributors = await BuildContributorsFromBestRowsAsync(db, bestRows, cancellationToken)
            .ConfigureAwait(false);
        if (contributors.Count == 0)
        {
            return null;
        }

        double? hintLatitude = null;
        double? hintLongitude = null;
        if (hop?.RefinementStatusKind is AtlasHopRefinementStatusKind.Complete or AtlasHopRefinementStatusKind.NotNeeded)
        {
            hintLatitude = hop.Latitude;
            hintLongitude = hop.Longitude;
        }

        // Eligibility for the feasible region is decided before the tie selection. The first
        // eligible row acts as the best reference in TryComputeSearchAreaFromBestContributors.
        var eligibleForRegion = AtlasHopGeoRttFeasibleRegion.SelectContributorsForFeasibleRegion(contributors);
        var searchArea = TryComputeSearchAreaFromBestContributors(
            eligibleForRegion,
            hintLatitude,
            hintLongitude,
            hop?.CountryCode);

        return searchArea;
    }

    internal static AtlasRipeHopGeoSearchArea? TryComputeSearchAreaFromBestContributors(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> eligible,
        double? hintLatitude,
        double? hintLongitude,
        string? hopCountryCode)
    {
        if (eligible.Count == 0)
        {
            return null;
        }

        // Every row at or below the first row's RTT plus the margin is kept, including any row
        // faster than the first.
        var bestRttMs = eligible[0].RttMs;
        var tiedBest = eligible
            .Where(row => row.RttMs <= bestRttMs + BestRttTieMarginMs)
            .ToList();

        return BuildSearchAreaFromTiedContributors(tiedBest, hopCountryCode);
    }

    private static AtlasRipeHopGeoSearchArea? BuildSearchAreaFromTiedContributors(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> tiedBest,
        string? hopCountryCode)
    {
        // Only contributors with both observer coordinates and a positive RTT can place the area.
        // If none qualify, no area is built.
        var located = tiedBest
            .Where(row => row.ObserverLatitude is not null
                && row.ObserverLongitude is not null
                && row.RttMs > 0d)
            .ToList();
        if (located.Count == 0)
        {
            return null;
        }

        var (centerLatitude, centerLongitude) =
            AtlasRipeProbeRanking.ComputeInverseRttWeightedCentroidFromContributors(located);

        // The box spans the feasible disks of all located contributors, not a disk around the
        // centroid.
        var compoundBounds = UnionContributorSearchDiskBoundingBox(located);
        // The radius reaches the farthest edge of any contributor's disk as seen from the
        // centroid, with a floor of 25 km. For example, an observer 40 km from the center with a
        // 100 km feasible radius gives 140 km.
        var coarseRadiusKm = Math.Max(
            25d,
            located.Max(row => AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                centerLatitude,
                centerLongitude,
                row.ObserverLatitude!.Value,
                row.ObserverLongitude!.Value)
                + AtlasHopGeoRttPhysics.ProbeFeasibleSearchRadiusKm(row.RttMs)));

        return new AtlasRipeHopGeoSearchArea(
            compoundBounds,
            centerLatitude,
            centerLongitude,
            coarseRadiusKm,
            located[0].CountryCode ?? hopCountryCode,
            located);
    }

    /// <summary>
    /// Approximates each disk with a latitude and longitude rectangle at 111 km per degree and
    /// keeps the outer extremes.
    /// </summary>
    private static AtlasRipeGeographicBoundingBox UnionContributorSearchDiskBoundingBox(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors)
    {
        var south = double.PositiveInfinity;
        var north = double.NegativeInfinity;
        var west = double.PositiveInfinity;
        var east = double.NegativeInfinity;

        foreach (var contributor in contributors)
        {
            if (contributor.ObserverLatitude is not { } lat || contributor.ObserverLongitude is not { } lon)
            {
                continue;
            }

            var radiusKm = AtlasHopGeoRttPhysics.ProbeFeasibleSearchRadiusKm(contributor.RttMs);
            // Contributors whose feasible radius is zero or less add nothing. If every contributor
            // is skipped, the bounds stay infinite and the method throws below.
            if (radiusKm <= 0d)
            {
                continue;
            }

            const double kmPerDegree = 111d;
            var latDelta = radiusKm / kmPerDegree;
            // Longitude degrees shrink with the cosine of latitude. For example, 222 km at
            // latitude 60 gives 2 degrees of latitude and 4 degrees of longitude.
            var cosLat = Math.Cos(lat * Math.PI / 180d);
            // Clamping keeps the division finite near the poles. At the clamp, 111 km spans about
            // 100 degrees of longitude.
            if (cosLat < 0.01)
            {
                cosLat = 0.01;
            }

            // The box is not wrapped across the antimeridian, so west and east can fall outside
            // the range -180 to 180.
            var lonDelta = radiusKm / (kmPerDegree * cosLat);
            south = Math.Min(south, lat - latDelta);
            north = Math.Max(north, lat + latDelta);
            west = Math.Min(west, lon - lonDelta);
            east = Math.Max(east, lon + lonDelta);
        }

        if (double.IsPositiveInfinity(south))
        {
            throw new InvalidOperationException("Contributor search disks produced an empty bounding box.");
        }

        return new AtlasRipeGeographicBoundingBox(south, north, west, east);
    }

    /// <summary>
    /// Identity used by MergeContributorBestRttRows. A null sample kind is mapped to an empty
    /// string so that it compares equal to other nulls.
    /// </summary>
    private readonly record struct ContributorBestRttKey(
        string ProbeSourceKind,
        string SampleKind,
        Guid? SourceAgentId,
        Guid? LandmarkId)
    {
        internal static ContributorBestRttKey From(AtlasTriangulationContributorBestRttRow row) =>
            new(
                row.ProbeSourceKind,
                row.SampleKind ?? string.Empty,
                row.SourceAgentId,
                row.LandmarkId);
    }

    private static async Task<IReadOnlyList<AtlasTriangulationContributorListItemResponse>>
        BuildContributorsFromBestRowsAsync(
        AlreLioDbContext db,
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows,
        CancellationToken cancellationToken)
    {
        // Only rows with target kind traceroute_hop or pop are expanded into contributors, and
        // rows of any other kind are ignored.
        var hopRows = bestRows
            .Where(r => string.Equals(r.TargetKind, "traceroute_hop", StringComparison.Ordinal))
            .ToList();
        var popRows = bestRows
            .Where(r => string.Equals(r.TargetKind, "pop", StringComparison.Ordinal))
            .ToList();

        var contributors = new List<AtlasTriangulationContributorListItemResponse>();
        if (hopRows.Count > 0)
        {
            contributors.AddRange(
                await AtlasTriangulationContributorListBuilder.BuildForHopTargetAsync(
                        db,
                        hopRows,
                        null,
                        false,
                        cancellationToken)
                    .ConfigureAwait(false));
        }

        if (popRows.Count > 0)
        {
            contributors.AddRange(
                await AtlasTriangulationContributorListBuilder.BuildForPopTargetAsync(
                        db,
                        popRows,
                        null,
                        false,
                        cancellationToken)
                    .ConfigureAwait(false));
        }

        // Duplicate contributors across hop and PoP targets are collapsed by source kind, sample
        // kind and labels, keeping the lowest RTT. The groups keep the order in which each key
        // first appears.
        return contributors
            .GroupBy(c => (c.ProbeSourceKind, c.SampleKind, c.SourceLabel, c.ObserverLabel))
            .Select(g => g.OrderBy(x => x.RttMs).First())
            .ToList();
    }

    internal static async Task<AtlasRipeHopGeoSearchArea?> ResolveForHopGeoWorkflowAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        AtlasTracerouteHopGeoEntity? hop,
        string hopIp,
        AtlasConfig atlasConfig,
        CancellationToken cancellationToken)
    {
        // Reads stored samples for the hop IP first and falls back to the hop's registered
        // estimate, mirroring the PoP workflow.
        var fromContributors = await TryComputeFromStoredSamplesAsync(
                db,
                contributorBestRtt,
                hopIp,
                hop,
                atlasConfig,
                cancellationToken)
            .ConfigureAwait(false);
        if (fromContributors is not null)
        {
            return fromContributors;
        }

        if (hop is not null && AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(hop))
        {
            return TryFromHopEstimate(hop);
        }

        return null;
    }

    internal static IReadOnlyList<AtlasTriangulationContributorListItemResponse> ExcludeSpreadGateBestMeshContributors(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors,
        double bestMedianMs)
    {
        // A list with zero or one contributor is returned unchanged.
        if (contributors.Count <= 1)
        {
            return contributors;
        }

        // For example, with a best median of 10.0 ms, a mesh row at 10.3 ms is dropped, while a
        // mesh row at 10.7 ms and a non-mesh row at 10.0 ms are kept.
        var filtered = contributors
            .Where(row => !IsSpreadGateExcludedBestMeshContributor(row, bestMedianMs))
            .ToList();
        // If every row would be excluded, the original list is kept so that the caller still has
        // contributors.
        return filtered.Count > 0 ? filtered : contributors;
    }

    private static bool IsSpreadGateExcludedBestMeshContributor(
        AtlasTriangulationContributorListItemResponse row,
        double bestMedianMs)
    {
        if (!string.Equals(row.ProbeSourceKind, "mesh", StringComparison.Ordinal))
        {
            return false;
        }

        return Math.Abs(row.RttMs - bestMedianMs) <= SpreadGateBestMeshExclusionToleranceMs;
    }

    private static bool IsFiniteCoordinate(double latitude, double longitude)
    {
        // Besides rejecting NaN and infinity, this bounds latitude to the range -90 to 90 and
        // longitude to the range -180 to 180, both inclusive.
        return !double.IsNaN(latitude)
            && !double.IsInfinity(latitude)
            && !double.IsNaN(longitude)
            && !double.IsInfinity(longitude)
            && latitude is >= -90 and <= 90
            && longitude is >= -180 and <= 180;
    }
}
