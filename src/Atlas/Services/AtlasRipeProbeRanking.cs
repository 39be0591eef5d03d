using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Ranking helpers for RIPE ping samples and OSS triangulation anchor seeds.
/// </summary>
public static class AtlasRipeProbeRanking
{
    /// <summary>
    /// Skip automatic Nominatim refinement when the minimum success RTT is below this threshold.
    /// </summary>
    private const double SkipGeographicRefinementAnySampleBelowMs = 0.5;

    /// <summary>
    /// Skip refinement when the mean RTT across the top ten percent of successful samples is below this threshold.
    /// </summary>
    private const double SkipGeographicRefinementTopSliceMeanBelowMs = 1.0;

    /// <summary>
    /// Fraction of lowest-RTT successful samples used for the mean-based skip-refinement check.
    /// </summary>
    private const double SkipGeographicRefinementTopSliceFraction = 0.10;

    /// <summary>
    /// Returns whether successful measurement precision is sufficiently fine-grained to skip automatic Nominatim refinement.
    /// </summary>
    public static bool HasSufficientRttPrecisionToSkipGeographicRefinement(
        IReadOnlyList<RipeAtlasProbePingSample> samples)
    {
        // Only successful samples with a positive RTT count, sorted ascending so the lowest-RTT
        // slice can be taken from the front.
        var rtts = samples
            .Where(s => s.Success && s.RttMs is > 0)
            .Select(s => s.RttMs!.Value)
            .OrderBy(r => r)
            .ToList();
        // With no usable RTT there is no evidence of precision, so refinement must still run.
        if (rtts.Count == 0)
        {
            return false;
        }

        // A single sub-0.5 ms answer is enough on its own; the slice mean is not consulted.
        if (rtts.Any(r => r < SkipGeographicRefinementAnySampleBelowMs))
        {
            return true;
        }

        // Top slice is ten percent rounded up, never fewer than one sample: 5 samples give 1, 11
        // samples give 2, 25 give 3.
        var take = Math.Max(1, (int)Math.Ceiling(rtts.Count * SkipGeographicRefinementTopSliceFraction));
        // Because the list is sorted, this averages the lowest RTTs; for 1.2, 0.7 and 15 ms with
        // take 2 the mean is 0.95 ms, so refinement is skipped.
        var topMeanRttMs = rtts.Take(take).Average();
        return topMeanRttMs < SkipGeographicRefinementTopSliceMeanBelowMs;
    }

    /// <summary>
    /// Selects up to <paramref name="topCount"/> successful ping samples with the lowest RTT.
    /// </summary>
    public static IReadOnlyList<RipeAtlasProbePingSample> ListTopProbesByRtt(
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        int topCount)
    {
        return ListTopProbesByRtt(samples, catalogByProbeId: null, topCount);
    }

    /// <summary>
    /// Selects up to <paramref name="topCount"/> successful ping samples with the lowest RTT.
    /// Optionally fills missing coordinates from the probe catalog.
    /// </summary>
    public static IReadOnlyList<RipeAtlasProbePingSample> ListTopProbesByRtt(
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        IReadOnlyDictionary<int, RipeAtlasProbeRecord>? catalogByProbeId,
        int topCount)
    {
        // A non-positive count or empty input yields an empty list rather than an error.
        if (topCount <= 0 || samples.Count == 0)
        {
            return Array.Empty<RipeAtlasProbePingSample>();
        }

        // Enrichment runs before filtering so samples lacking coordinates can still qualify
        // through catalog data; ProbeId breaks RTT ties to keep the order deterministic.
        return EnrichSamples(samples, catalogByProbeId)
            .Where(s => s.Success && s.RttMs is > 0 && s.Latitude is not null && s.Longitude is not null)
            .OrderBy(s => s.RttMs)
            .ThenBy(s => s.ProbeId)
            .Take(topCount)
            .ToList();
    }

    /// <summary>
    /// Selects geographic seed probes for triangulation using RTT-cluster filtering.
    /// </summary>
    public static IReadOnlyList<RipeAtlasProbePingSample> ListGeographicSeedProbes(
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        IReadOnlyDictionary<int, RipeAtlasProbeRecord> catalogByProbeId,
        int topCount)
    {
        if (topCount <= 0 || samples.Count == 0)
        {
            return Array.Empty<RipeAtlasProbePingSample>();
        }

        // Same filter and ordering as the top-by-RTT list, materialized so the first element is
        // the minimum RTT.
        var rankable = EnrichSamples(samples, catalogByProbeId)
            .Where(s => s.Success && s.RttMs is > 0 && s.Latitude is not null && s.Longitude is not null)
            .OrderBy(s => s.RttMs)
            .ThenBy(s => s.ProbeId)
            .ToList();

        if (rankable.Count == 0)
        {
            return Array.Empty<RipeAtlasProbePingSample>();
        }

        // The cluster window starts at the fastest probe; probes slower than min plus the allowed
        // gap are dropped even if fewer than topCount remain.
        var minRtt = rankable[0].RttMs!.Value;
        var maxRtt = minRtt + AtlasRttClusterSelection.ComputeMaxRttGapMs(minRtt);

        return rankable
            .Where(s => s.RttMs!.Value <= maxRtt)
            .Take(topCount)
            .ToList();
    }

    /// <summary>
    /// Computes an inverse-RTT weighted centroid from ping samples (RIPE measurement path).
    /// </summary>
    public static (double Latitude, double Longitude) ComputeInverseRttWeightedCentroid(
        IReadOnlyList<RipeAtlasProbePingSample> seeds)
    {
        // An empty list has no defined centroid, so the caller must supply at least one seed.
        if (seeds.Count == 0)
        {
            throw new ArgumentException("At least one seed is required.", nameof(seeds));
        }

        double sumLat = 0;
        double sumLon = 0;
        double sumWeight = 0;
        foreach (var seed in seeds)
        {
            // Seeds without a positive RTT or without both coordinates add no weight.
            if (seed.RttMs is not > 0 || seed.Latitude is not double lat || seed.Longitude is not double lon)
            {
                continue;
            }

            // Weight is 1/RTT, so a 2 ms probe counts five times as much as a 10 ms probe.
            var w = 1.0 / seed.RttMs.Value;
            sumLat += lat * w;
            sumLon += lon * w;
            sumWeight += w;
        }

        // When no seed had usable weight, fall back to the first seed with coordinates; this
        // throws if none has both.
        if (sumWeight <= 0)
        {
            var any = seeds.First(s => s.Latitude is not null && s.Longitude is not null);
            return (any.Latitude!.Value, any.Longitude!.Value);
        }

        return (sumLat / sumWeight, sumLon / sumWeight);
    }

    /// <summary>
    /// Computes an inverse-RTT weighted centroid from OSS triangulation contributors.
    /// </summary>
    public static (double Latitude, double Longitude) ComputeInverseRttWeightedCentroidFromContributors(
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> contributors)
    {
        // Mirrors the sample-based centroid but reads observer coordinates and a non-nullable RTT.
        if (contributors.Count == 0)
        {
            throw new ArgumentException("At least one contributor is required.", nameof(contributors));
        }

        double sumLat = 0;
        double sumLon = 0;
        double sumWeight = 0;
        foreach (var c in contributors)
        {
            if (c.RttMs <= 0 || c.ObserverLatitude is not double lat || c.ObserverLongitude is not double lon)
            {
                continue;
            }

            var w = 1.0 / c.RttMs;
            sumLat += lat * w;
            sumLon += lon * w;
            sumWeight += w;
        }

        // Throws if no contributor has both observer coordinates.
        if (sumWeight <= 0)
        {
            var any = contributors.First(c => c.ObserverLatitude is not null && c.ObserverLongitude is not null);
            return (any.ObserverLatitude!.Value, any.ObserverLongitude!.Value);
        }

        return (sumLat / sumWeight, sumLon / sumWeight);
    }

    /// <summary>
    /// Merges catalog coordinates, country, and identity hints into ping samples when present.
    /// </summary>
    public static IReadOnlyList<RipeAtlasProbePingSample> EnrichSamples(
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        IReadOnlyDictionary<int, RipeAtlasProbeRecord>? catalogByProbeId)
    {
        // Without a catalog the input list is returned as is, not copied.
        if (catalogByProbeId is null || catalogByProbeId.Count == 0)
        {
            return samples;
        }

        var enriched = new List<RipeAtlasProbePingSample>(samples.Count);
        foreach (var sample in samples)
        {
            // Unmatched samples pass through unchanged, keeping the output the same length and
            // order as the input.
            var hasCatalogMatch = catalogByProbeId.TryGetValue(sample.ProbeId, out var catalog);
            if (!hasCatalogMatch || catalog is null)
            {
                enriched.Add(sample);
                continue;
            }

            // Sample values win and catalog values only fill gaps; the country code is normalized
            // in either case, and RTT and success always come from the sample.
            enriched.Add(new RipeAtlasProbePingSample
            {
                ProbeId = sample.ProbeId,
                Latitude = sample.Latitude ?? catalog.Latitude,
                Longitude = sample.Longitude ?? catalog.Longitude,
                CountryCode = RipeAtlasCountryCodePolicy.Normalize(
                    string.IsNullOrWhiteSpace(sample.CountryCode) ? catalog.CountryCode : sample.CountryCode),
                Hostname = sample.Hostname ?? catalog.Hostname,
                Ipv4 = sample.Ipv4 ?? catalog.Ipv4,
                City = sample.City ?? catalog.City,
                RttMs = sample.RttMs,
                Success = sample.Success,
            });
        }

        return enriched;
    }
}
