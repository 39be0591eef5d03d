/*
 * Builds short, ordered lists of country codes from catalog probes, ping samples or triangulation
 * contributors, which are used to narrow RIPE measurement requests. Each list method normalizes
 * codes through RipeAtlasCountryCodePolicy, drops entries that fail to normalize, and keeps one
 * score per country: the smallest distance or the smallest RTT. It then sorts ascending by that
 * score, breaking ties by ordinal code order. The catalog and contributor methods then move a
 * preferred country to the front. The radius overload builds a padded box around the center and
 * delegates to the box overload.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>Derives RIPE probe country codes from triangulation inputs to narrow measurement requests.</summary>
internal static class AtlasRipeCountryNarrowing
{
    /// <summary>
    /// Ranks catalog probe countries by proximity to the map center within <paramref name="bbox"/>.
    /// </summary>
    internal static IReadOnlyList<string> ListLeadingCountriesFromCatalogInBoundingBox(
        IReadOnlyDictionary<int, RipeAtlasProbeRecord> catalogByProbeId,
        AtlasRipeGeographicBoundingBox bbox,
        double centerLatitude,
        double centerLongitude,
        int leadingCountryCount,
        string? preferredCountryCode = null)
    {
        // Returns before any distance work when there is nothing to rank or no slots to fill.
        if (catalogByProbeId.Count == 0 || leadingCountryCount <= 0)
        {
            return Array.Empty<string>();
        }

        // Keys compare case-insensitively, so codes that differ only in case share one entry.
        var distanceByCountry = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        foreach (var probe in catalogByProbeId.Values)
        {
            var cc = RipeAtlasCountryCodePolicy.Normalize(probe.CountryCode);
            // The box test is a degree rectangle; the great-circle distance is computed only for
            // probes that pass it.
            if (cc is null || !bbox.Contains(probe.Latitude, probe.Longitude))
            {
                continue;
            }

            var distanceKm = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                centerLatitude,
                centerLongitude,
                probe.Latitude,
                probe.Longitude);

            // Keeps the nearest probe per country; DE probes at 40 km and 120 km score DE at 40.
            if (!distanceByCountry.TryGetValue(cc, out var best) || distanceKm < best)
            {
                distanceByCountry[cc] = distanceKm;
            }
        }

        // The ordinal tie-break keeps output stable; two countries both at 50 km come out as AT
        // before CH.
        var ranked = distanceByCountry
            .OrderBy(x => x.Value)
            .ThenBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => x.Key)
            .ToList();

        // The preferred code is inserted even when no probe in the box carries it, and any
        // existing copy is removed first so it appears once; ranked [FR, BE, DE] with preferred DE
        // becomes [DE, FR, BE].
        var preferred = RipeAtlasCountryCodePolicy.Normalize(preferredCountryCode);
        if (preferred is not null)
        {
            ranked.RemoveAll(countryCode => countryCode.Equals(preferred, StringComparison.OrdinalIgnoreCase));
            ranked.Insert(0, preferred);
        }

        // Taking after the move means the preferred country always occupies one of the slots.
        return ranked.Take(leadingCountryCount).ToList();
    }

    internal static IReadOnlyList<string> ListLeadingCountriesFromCatalogInBoundingBox(
        IReadOnlyDictionary<int, RipeAtlasProbeRecord> catalogByProbeId,
        double centerLatitude,
        double centerLongitude,
        double radiusKm,
        double paddingKm,
        int leadingCountryCount,
        string? preferredCountryCode = null)
    {
        // Repeats the guard so an empty or zero-count request returns before any box is built.
        if (catalogByProbeId.Count == 0 || leadingCountryCount <= 0)
        {
            return Array.Empty<string>();
        }

        // A single seed centers the box on the given point; with a radius of 300 km and padding of
        // 100 km, latitude spans about 400/111 ≈ 3.6 degrees each way.
        var bbox = AtlasRipeGeographicBoundingBox.FromSeedCoordinates(
            [(centerLatitude, centerLongitude)],
            radiusKm + paddingKm);

        return ListLeadingCountriesFromCatalogInBoundingBox(
            catalogByProbeId,
            bbox,
            centerLatitude,
            centerLongitude,
            leadingCountryCount,
            preferredCountryCode);
    }

    /// <summary>
    /// Returns ISO country codes for the probes with the lowest minimum RTT per country.
    /// </summary>
    internal static IReadOnlyList<string> ListLeadingCountriesFromProbeSamples(
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        int leadingCountryCount)
    {
        if (samples.Count == 0 || leadingCountryCount <= 0)
        {
            return Array.Empty<string>();
        }

        var minRttByCountry = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var sample in samples)
        {
            // Skips failed samples and samples whose RTT is missing, zero or negative.
            if (!sample.Success || sample.RttMs is null or <= 0)
            {
                continue;
            }

            var countryCode = RipeAtlasCountryCodePolicy.Normalize(sample.CountryCode);
            if (countryCode is null)
            {
                continue;
            }

            // Keeps the lowest RTT seen per country.
            if (!minRttByCountry.TryGetValue(countryCode, out var existing) || sample.RttMs.Value < existing)
            {
                minRttByCountry[countryCode] = sample.RttMs.Value;
            }
        }

        // Every sample was filtered out, so no country can be ranked.
        if (minRttByCountry.Count == 0)
        {
            return Array.Empty<string>();
        }

        // Unlike the other two methods, this one has no preferred-country override.
        return minRttByCountry
            .OrderBy(x => x.Value)
            .ThenBy(x => x.Key, StringComparer.Ordinal)
            .Take(leadingCountryCount)
            .Select(x => x.Key)
            .ToList();
    }

    /// <summary>
    /// Ranks countries by their lowest positive contributor RTT, then moves the normalized
    /// preferred country to the front, as the catalog method does.
    /// </summary>
    internal static IReadOnlyList<string> ListLeadingCountriesFromContributors(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors,
        int leadingCountryCount,
        string? preferredCountryCode = null)
    {
        if (contributors.Count == 0 || leadingCountryCount <= 0)
        {
            return Array.Empty<string>();
        }

        var minRttByCountry = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var contributor in contributors)
        {
            // RttMs is non-nullable here; zero and negative values are treated as unmeasured.
            if (contributor.RttMs <= 0)
            {
                continue;
            }

            var countryCode = RipeAtlasCountryCodePolicy.Normalize(contributor.CountryCode);
            if (countryCode is null)
            {
                continue;
            }

            if (!minRttByCountry.TryGetValue(countryCode, out var existing) || contributor.RttMs < existing)
            {
                minRttByCountry[countryCode] = contributor.RttMs;
            }
        }

        if (minRttByCountry.Count == 0)
        {
            return Array.Empty<string>();
        }

        var ranked = minRttByCountry
            .OrderBy(x => x.Value)
            .ThenBy(x => x.Key, StringComparer.Ordinal)
            .Select(x => x.Key)
            .ToList();

        var preferred = RipeAtlasCountryCodePolicy.Normalize(preferredCountryCode);
        if (preferred is not null)
        {
            ranked.RemoveAll(countryCode => countryCode.Equals(preferred, StringComparison.OrdinalIgnoreCase));
            ranked.Insert(0, preferred);
        }

        // With leadingCountryCount 2 and ranked [DE, FR, BE] after the move, [DE, FR] is returned.
        return ranked.Take(leadingCountryCount).ToList();
    }
}
