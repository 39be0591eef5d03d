/*
 * Picks up to a requested number of RIPE probe IDs from a catalog. The two shorter overloads
 * forward with no anchor point and no country filter. The full overload keeps catalog probes that
 * are inside the box, are not in the exclusion set and pass an optional country filter. When too
 * few remain and no country filter applies, it enlarges the box by a fixed step and rescans, for
 * at most 20 passes. The survivors are ranked by great-circle distance to the anchor, or to the
 * box center when no anchor is given, with ties broken by probe ID.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Selects RIPE Atlas probe IDs that fall inside a geographic bounding box and ranks them by proximity
/// to a triangulation anchor (defaults to bbox center).
/// </summary>
public static class AtlasRipeGeographicProbeSelector
{
    public static IReadOnlyList<int> SelectProbes(
        IReadOnlyList<RipeAtlasProbeRecord> catalog,
        AtlasRipeGeographicBoundingBox bbox,
        int requestedCount,
        IReadOnlySet<int> excludeProbeIds,
        double expandStepKm) =>
        SelectProbes(catalog, bbox, requestedCount, excludeProbeIds, expandStepKm, null, null);

    /// <summary>
    /// Same as <see cref="SelectProbes(IReadOnlyList{RipeAtlasProbeRecord}, AtlasRipeGeographicBoundingBox, int, IReadOnlySet{int}, double)"/>
    /// but ranks by distance to the supplied anchor coordinates when given.
    /// </summary>
    public static IReadOnlyList<int> SelectProbes(
        IReadOnlyList<RipeAtlasProbeRecord> catalog,
        AtlasRipeGeographicBoundingBox bbox,
        int requestedCount,
        IReadOnlySet<int> excludeProbeIds,
        double expandStepKm,
        double? anchorLatitude,
        double? anchorLongitude) =>
        SelectProbes(
            catalog,
            bbox,
            requestedCount,
            excludeProbeIds,
            expandStepKm,
            anchorLatitude,
            anchorLongitude,
            null);

    /// <summary>
    /// Same as <see cref="SelectProbes(IReadOnlyList{RipeAtlasProbeRecord}, AtlasRipeGeographicBoundingBox, int, IReadOnlySet{int}, double, double?, double?)"/>
    /// but filters by ISO country codes when <paramref name="allowedCountryCodes"/> is supplied; the bbox is then not expanded.
    /// </summary>
    public static IReadOnlyList<int> SelectProbes(
        IReadOnlyList<RipeAtlasProbeRecord> catalog,
        AtlasRipeGeographicBoundingBox bbox,
        int requestedCount,
        IReadOnlySet<int> excludeProbeIds,
        double expandStepKm,
        double? anchorLatitude,
        double? anchorLongitude,
        IReadOnlySet<string>? allowedCountryCodes)
    {
        // A nonpositive count or an empty catalog returns before any filtering.
        if (requestedCount <= 0 || catalog.Count == 0)
        {
            return Array.Empty<int>();
        }

        // If every supplied code fails normalization, the filter is an empty set rather than null,
        // so no probe matches and expansion stays off.
        var countryFilter = BuildCountryFilter(allowedCountryCodes);
        // A country filter disables expansion, and a nonpositive step disables it as well.
        var expandStep = countryFilter is null ? expandStepKm : 0;
        var workingBbox = bbox;
        var candidates = new List<RipeAtlasProbeRecord>();

        // Each pass rescans the whole catalog; with a 50 km step, candidates come at most from a
        // box grown by 19 × 50 = 950 km on each side.
        for (var expansionPass = 0; expansionPass < 20; expansionPass++)
        {
            candidates = catalog
                .Where(p =>
                    workingBbox.Contains(p.Latitude, p.Longitude)
                    && !excludeProbeIds.Contains(p.ProbeId)
                    && MatchesCountryFilter(p.CountryCode, countryFilter))
                .ToList();

            // The loop stops at the first pass that meets the count; the result can still hold
            // fewer probes than requested.
            if (candidates.Count >= requestedCount || expandStep <= 0)
            {
                break;
            }

            workingBbox = workingBbox.Expand(expandStep);
        }

        if (candidates.Count == 0)
        {
            return Array.Empty<int>();
        }

        // Expand pads each side by the same amount, so the fallback center equals the original box
        // center.
        var targetLat = anchorLatitude ?? (workingBbox.MinLatitude + workingBbox.MaxLatitude) / 2.0;
        var targetLon = anchorLongitude ?? (workingBbox.MinLongitude + workingBbox.MaxLongitude) / 2.0;

        // Distance ranking happens after filtering, so the box only limits which probes are
        // eligible, while the anchor decides their order.
        return candidates
            .OrderBy(p => AtlasGeoTriangulationEstimator.HaversineDistanceKm(p.Latitude, p.Longitude, targetLat, targetLon))
            .ThenBy(p => p.ProbeId)
            .Take(requestedCount)
            .Select(p => p.ProbeId)
            .ToList();
    }

    /// <summary>
    /// A null or empty allowed set yields null, which means no country restriction.
    /// </summary>
    private static HashSet<string>? BuildCountryFilter(IReadOnlySet<string>? allowedCountryCodes)
    {
        if (allowedCountryCodes is null || allowedCountryCodes.Count == 0)
        {
            return null;
        }

        var normalized = allowedCountryCodes
            .Select(RipeAtlasCountryCodePolicy.Normalize)
            .Where(c => c is not null)
            .Cast<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return normalized;
    }

    private static bool MatchesCountryFilter(string? countryCode, HashSet<string>? countryFilter)
    {
        if (countryFilter is null)
        {
            return true;
        }

        // When a filter is present, a probe whose country code fails normalization is rejected.
        var normalized = RipeAtlasCountryCodePolicy.Normalize(countryCode);
        return normalized is not null && countryFilter.Contains(normalized);
    }
}
