/*
 * Estimates a target's position, a country code and an uncertainty radius from round-trip-time
 * samples taken by observers at known coordinates. Compute is the profile-driven path: it keeps
 * samples with positive RTT and non-NaN coordinates, weights each by 1/RTT, optionally infers a
 * country, trims RTT outliers, then takes the weighted centroid of observer locations and may
 * adjust it toward a catalog anchor. ComputeHop picks a low-RTT cluster, prunes distant observers
 * when a sub-2 ms probe exists, and constrains the centroid using the fastest probe. Both paths
 * end in ComputeGeoRadiusKm, and the class keeps no state between calls.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Atlas.Seed;
using AlreLio.Shared.Configuration;

namespace AlreLio.Atlas.Services;

public static class AtlasRttTriangulationEstimator
{
    /// <summary>
    /// InferCountry keeps the declared country when its score is at least 0.8 times the best score;
    /// with a best of 0.10 and a declared 0.085, 0.085 &gt;= 0.08 keeps the declared code.
    /// </summary>
    private const double DeclaredCountryStabilityMargin = 0.8;
    private const double MinCountryScoreMargin = 1.15;
    /// <summary>
    /// ComputeHop needs at least this many samples in its cluster, both before and after geographic
    /// pruning, and this many distinct observer keys.
    /// </summary>
    private const int HopMinObserverCount = 3;

    /// <summary>
    /// Only a null profile throws; every other shortfall in the data makes the method return null
    /// instead of an estimate.
    /// </summary>
    public static AtlasRttGeoEstimate? Compute(
        IReadOnlyList<AtlasRttTriangulationSample> positionSamples,
        AtlasRttTriangulationProfile profile,
        string? declaredCountryCode = null,
        IReadOnlyList<AtlasRttTriangulationSample>? countryInferenceSamples = null)
    {
        if (profile is null)
            throw new ArgumentNullException(nameof(profile));

        // Country inference may run on a different sample set than positioning; without one, the
        // position samples serve both purposes.
        var inferenceInput = countryInferenceSamples ?? positionSamples;
        // Weights are 1/RTT, so a 5 ms sample weighs 0.2 and a 50 ms sample 0.02, letting nearby
        // observers dominate.
        var inferenceWeighted = CollectWeightedSamples(FilterValidSamples(inferenceInput));
        if (inferenceWeighted.Count == 0)
            return null;

        string inferredCountry;
        if (profile.RequireCountryInference)
        {
            var countryScores = ScoreCountries(inferenceWeighted);
            if (countryScores.Count == 0)
                return null;

            // The score dictionary is already case-insensitive, so this counts scored countries;
            // too few distinct countries gives no basis for choosing one.
            if (countryScores.Keys.ToHashSet(StringComparer.OrdinalIgnoreCase).Count < profile.MinDistinctCountries)
                return null;

            var candidate = InferCountry(countryScores, declaredCountryCode);
            if (string.IsNullOrWhiteSpace(candidate))
                return null;

            // When the score check rejects the candidate, the geographic-cluster fallback may
            // supply a replacement country, otherwise the estimate is abandoned.
            if (!IsCountryInferenceAccepted(countryScores, candidate, inferenceInput, profile))
            {
                var fallback = TryInferCountryFromGeographicCluster(inferenceInput, profile);
                if (string.IsNullOrWhiteSpace(fallback))
                    return null;
                candidate = fallback;
            }

            inferredCountry = candidate;
            // The chosen code must match at least one raw sample code case-insensitively; scores
            // are keyed by normalized codes, so this guards the later country filters against
            // matching nothing.
            if (!inferenceWeighted.Any(x => inferredCountry.Equals(x.Sample.CountryCode, StringComparison.OrdinalIgnoreCase)))
                return null;
        }
        else
        {
            // Without inference the declared code wins, trimmed and upper-cased, then the first
            // non-blank sample code; no country filtering happens on this path.
            inferredCountry = (declaredCountryCode?.Trim().ToUpperInvariant()
                               ?? inferenceWeighted.Select(x => x.Sample.CountryCode).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))?.Trim().ToUpperInvariant()
                               ?? string.Empty);
        }

        var filtered = FilterValidSamples(positionSamples);
        // If trimming leaves fewer than MinSuccessfulSamples, the untrimmed set is used; with a
        // minimum of 3, five valid samples trimmed to two fall back to all five.
        var trimmed = ApplyOutlierTrim(filtered, profile.OutlierMadFactor);
        var positionWeighted = CollectWeightedSamples(trimmed.Count >= profile.MinSuccessfulSamples ? trimmed : filtered);
        if (positionWeighted.Count < profile.MinSuccessfulSamples)
            return null;

        if (profile.MinDistinctObserverKeys > 0)
        {
            // A null observer key falls back to the country code, so keyless observers count once
            // per country.
            var distinctObservers = positionWeighted
                .Select(x => x.Sample.ObserverKey ?? x.Sample.CountryCode)
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            if (distinctObservers < profile.MinDistinctObserverKeys)
                return null;
        }

        var intersectionWeighted = profile.RequireCountryInference
            ? positionWeighted
                .Where(x => inferredCountry.Equals(x.Sample.CountryCode, StringComparison.OrdinalIgnoreCase))
                .ToList()
            : positionWeighted;

        // If too few trimmed position samples lie in the inferred country, the inference samples
        // from that country are used instead; they are not outlier-trimmed.
        if (profile.RequireCountryInference && intersectionWeighted.Count < profile.MinObserversInInferredCountry)
        {
            intersectionWeighted = inferenceWeighted
                .Where(x => inferredCountry.Equals(x.Sample.CountryCode, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        if (profile.RequireCountryInference && intersectionWeighted.Count < profile.MinObserversInInferredCountry)
            return null;

        var centroid = ComputeWeightedCentroid(intersectionWeighted);
        if (centroid is null)
            return null;

        double latitude = centroid.Value.Latitude;
        double longitude = centroid.Value.Longitude;

        // The anchor check only runs when the catalog has an entry for the inferred code;
        // otherwise the raw centroid stands.
        if (profile.RequireCatalogAnchorCheck && TryGetCatalogAnchor(inferredCountry) is { } anchor)
        {
            (latitude, longitude) = AtlasGeoTriangulationEstimator.ConstrainToLand(
                latitude,
                longitude,
                anchor.Latitude,
                anchor.Longitude);
        }

        // The radius is computed from the same sample set that produced the centroid.
        return new AtlasRttGeoEstimate
        {
            Latitude = latitude,
            Longitude = longitude,
            InferredCountryCode = inferredCountry,
            GeoRadiusKm = ComputeGeoRadiusKm(intersectionWeighted, profile)
        };
    }

    /// <summary>
    /// Dedicated hop geo: weighted centroid of the low-RTT cluster, constrained by the fastest valid probe.
    /// </summary>
    public static AtlasRttGeoEstimate? ComputeHop(
        IReadOnlyList<AtlasRttTriangulationSample> samples,
        AtlasConfig config)
    {
        // Only a null config throws; insufficient data returns null.
        if (config is null)
            throw new ArgumentNullException(nameof(config));

        var valid = FilterValidSamples(samples);
        if (valid.Count == 0)
            return null;

        // The cluster size comes from RipeGeoRefinementTopProbeCount in the config.
        var cluster = AtlasRttClusterSelection.ListLowRttCluster(valid, config.RipeGeoRefinementTopProbeCount);
        if (cluster.Count < HopMinObserverCount)
            return null;

        // A probe under 2 ms triggers pruning of observers more than 500 km from the cluster
        // centroid, stopping once three remain.
        if (cluster.Min(s => s.RttMs) < 2)
        {
            cluster = ReduceGeographicOutliers(cluster, maxSpreadKm: 500, minCount: HopMinObserverCount);
            if (cluster.Count < HopMinObserverCount)
                return null;
        }

        // Several samples can come from one observer, so distinct keys are counted separately from
        // cluster size.
        var distinctObservers = cluster
            .Select(s => s.ObserverKey ?? s.CountryCode)
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
        if (distinctObservers < HopMinObserverCount)
            return null;

        var weighted = CollectWeightedSamples(cluster);
        var centroid = ComputeWeightedCentroid(weighted);
        if (centroid is null)
            return null;

        // Unlike Compute, the hop country sums weights per country rather than taking the single
        // best weight.
        var inferredCountry = InferDominantCountry(weighted);
        // The fastest probe is taken from all valid samples, so it may be one that clustering or
        // pruning dropped.
        var fastest = valid.OrderBy(s => s.RttMs).First();
        var constrained = AtlasHopGeoBestProbeDiskConstrain.ConstrainWhenLocal(
            centroid.Value.Latitude,
            centroid.Value.Longitude,
            fastest);

        // The hop profile supplies the minimum and maximum radius used to clamp the result.
        var hopProfile = AtlasRttTriangulationProfile.HopTriangulation(config);
        return new AtlasRttGeoEstimate
        {
            Latitude = constrained.Latitude,
            Longitude = constrained.Longitude,
            InferredCountryCode = inferredCountry,
            GeoRadiusKm = ComputeGeoRadiusKm(weighted, hopProfile)
        };
    }

    /// <summary>
    /// Removes the observer farthest from the recomputed weighted centroid one at a time, editing
    /// the given list in place; with three observers within 100 km and one 2000 km away and
    /// minCount 3, one pass removes the far one and the loop then stops.
    /// </summary>
    private static List<AtlasRttTriangulationSample> ReduceGeographicOutliers(
        List<AtlasRttTriangulationSample> cluster,
        double maxSpreadKm,
        int minCount)
    {
        // Nothing to prune when already at the minimum or when no positive spread limit is given.
        if (cluster.Count <= minCount || maxSpreadKm <= 0)
            return cluster;

        while (cluster.Count > minCount)
        {
            var centroid = ComputeWeightedCentroid(CollectWeightedSamples(cluster));
            if (centroid is null)
                return cluster;

            double worstDistance = -1;
            int worstIndex = -1;
            for (var i = 0; i < cluster.Count; i++)
            {
                var s = cluster[i];
                var d = AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                    centroid.Value.Latitude,
                    centroid.Value.Longitude,
                    s.ObserverLatitude,
                    s.ObserverLongitude);
                if (d > worstDistance)
                {
                    worstDistance = d;
                    worstIndex = i;
                }
            }

            // The index stays -1 only if every distance is NaN, since NaN never compares greater
            // than -1.
            if (worstDistance <= maxSpreadKm || worstIndex < 0)
                return cluster;

            cluster.RemoveAt(worstIndex);
        }

        return cluster;
    }

    /// <summary>Convenience tuple shape of <see cref="ComputeHop"/>.</summary>
    public static (double Latitude, double Longitude, double RadiusKm)? ComputeHopEstimate(
        IReadOnlyList<AtlasRttTriangulationSample> samples,
        AtlasConfig config)
    {
        // Returns the hop estimate as a tuple, or null where ComputeHop gives null.
        var geo = ComputeHop(samples, config);
        return geo is null ? null : (geo.Latitude, geo.Longitude, geo.GeoRadiusKm);
    }

    /// <summary>
    /// Profile path (POP / legacy). Hop geo should use <see cref="ComputeHop(IReadOnlyList{AtlasRttTriangulationSample}, AtlasConfig)"/>.
    /// </summary>
    [Obsolete("Hop geo uses ComputeHop(samples, config). POP and legacy paths still use Compute with a profile.")]
    public static (double Latitude, double Longitude, double RadiusKm)? ComputeHopEstimate(
        IReadOnlyList<AtlasRttTriangulationSample> positionSamples,
        AtlasRttTriangulationProfile profile,
        string? declaredCountryCode = null,
        IReadOnlyList<AtlasRttTriangulationSample>? countryInferenceSamples = null)
    {
        var geo = Compute(positionSamples, profile, declaredCountryCode, countryInferenceSamples);
        return geo is null ? null : (geo.Latitude, geo.Longitude, geo.GeoRadiusKm);
    }

    private static List<AtlasRttTriangulationSample> FilterValidSamples(IReadOnlyList<AtlasRttTriangulationSample> samples)
        => samples
            .Where(s => s.RttMs > 0 && !double.IsNaN(s.ObserverLatitude) && !double.IsNaN(s.ObserverLongitude))
            .ToList();

    private static List<AtlasRttTriangulationSample> ApplyOutlierTrim(IReadOnlyList<AtlasRttTriangulationSample> samples, double madFactor)
    {
        // Compute passes the List produced by FilterValidSamples, so the cast skips re-filtering;
        // other list types are filtered here.
        var valid = samples as List<AtlasRttTriangulationSample> ?? FilterValidSamples(samples);
        if (valid.Count == 0)
            return [];

        var rtts = valid.Select(s => s.RttMs).ToList();
        // An empty result from the MAD filter falls back to all valid samples rather than losing
        // every sample.
        var kept = AtlasTriangulationRttStatistics.FilterOutliers(rtts, madFactor);
        if (kept.Count == 0)
            return valid;

        // Samples are matched back by RTT value, so every sample sharing a kept RTT value is kept.
        var allowed = kept.ToHashSet();
        return valid.Where(s => allowed.Contains(s.RttMs)).ToList();
    }

    /// <summary>
    /// Non-positive RTTs are skipped so 1/RTT stays finite and positive.
    /// </summary>
    private static List<WeightedSample> CollectWeightedSamples(IReadOnlyList<AtlasRttTriangulationSample> samples)
    {
        var weighted = new List<WeightedSample>();
        foreach (var s in samples)
        {
            if (s.RttMs <= 0)
                continue;

            weighted.Add(new WeightedSample(s, 1.0 / s.RttMs));
        }

        return weighted;
    }

    /// <summary>
    /// A country's score is its single highest weight, i.e. its fastest sample; DE samples at 10 ms
    /// and 4 ms score 0.25. Codes that Normalize rejects are skipped.
    /// </summary>
    private static Dictionary<string, double> ScoreCountries(IReadOnlyList<WeightedSample> weightedSamples)
    {
        var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var sample in weightedSamples)
        {
            var country = RipeAtlasCountryCodePolicy.Normalize(sample.Sample.CountryCode);
            if (country is null)
                continue;

            if (!scores.TryGetValue(country, out var existing) || sample.Weight > existing)
                scores[country] = sample.Weight;
        }

        return scores;
    }

    /// <summary>
    /// Besides the shared confidence check, a high-RTT path accepts the candidate when both gap
    /// settings are positive, the candidate is the top scorer with ties broken ordinally, and the
    /// absolute gap test holds.
    /// </summary>
    private static bool IsCountryInferenceAccepted(
        IReadOnlyDictionary<string, double> countryScores,
        string inferredCountry,
        IReadOnlyList<AtlasRttTriangulationSample> inferenceInput,
        AtlasRttTriangulationProfile profile)
    {
        if (AtlasGeoTriangulationEstimator.IsCountryInferenceConfident(countryScores, inferredCountry))
            return true;

        if (profile.HighRttCountryGapThresholdMs > 0
            && profile.HighRttMinAbsoluteCountryGapMs > 0
            && countryScores.OrderByDescending(x => x.Value)
                .ThenBy(x => x.Key, StringComparer.Ordinal)
                .First().Key.Equals(inferredCountry, StringComparison.OrdinalIgnoreCase)
            && HasHighRttAbsoluteCountryGap(inferenceInput, profile))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Uses each country's fastest RTT; with threshold 80 and minimum gap 20, fastest countries at
    /// 90 and 115 ms pass, while 70 and 115 ms fail because 70 is below 80.
    /// </summary>
    private static bool HasHighRttAbsoluteCountryGap(
        IReadOnlyList<AtlasRttTriangulationSample> samples,
        AtlasRttTriangulationProfile profile)
    {
        var bestRttByCountry = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var sample in FilterValidSamples(samples))
        {
            if (string.IsNullOrWhiteSpace(sample.CountryCode))
                continue;

            var country = sample.CountryCode.Trim();
            if (!bestRttByCountry.TryGetValue(country, out var existing) || sample.RttMs < existing)
                bestRttByCountry[country] = sample.RttMs;
        }

        if (bestRttByCountry.Count < 2)
            return false;

        var ordered = bestRttByCountry.Values.OrderBy(x => x).ToList();
        if (ordered[0] < profile.HighRttCountryGapThresholdMs)
            return false;

        return ordered[1] - ordered[0] >= profile.HighRttMinAbsoluteCountryGapMs;
    }

    /// <summary>
    /// The fallback runs only when enabled and both the sample count and spread limit are positive.
    /// </summary>
    private static string? TryInferCountryFromGeographicCluster(
        IReadOnlyList<AtlasRttTriangulationSample> samples,
        AtlasRttTriangulationProfile profile)
    {
        if (!profile.AllowGeographicClusterCountryFallback
            || profile.GeographicClusterTopSampleCount <= 0
            || profile.GeographicClusterMaxSpreadKm <= 0)
        {
            return null;
        }

        var top = AtlasRttClusterSelection.ListLowRttCluster(
            FilterValidSamples(samples),
            profile.GeographicClusterTopSampleCount);

        if (top.Count < profile.MinObserversInInferredCountry)
            return null;

        // The same sub-2 ms pruning as ComputeHop, with a spread limit of at least 500 km.
        if (top.Min(s => s.RttMs) < 2)
        {
            top = ReduceGeographicOutliers(
                top,
                maxSpreadKm: Math.Max(profile.GeographicClusterMaxSpreadKm, 500),
                minCount: profile.MinObserversInInferredCountry);
            if (top.Count < profile.MinObserversInInferredCountry)
                return null;
        }

        var weighted = CollectWeightedSamples(top);
        var centroid = ComputeWeightedCentroid(weighted);
        if (centroid is null)
            return null;

        // The cluster is rejected when any observer lies farther from the weighted centroid than
        // GeographicClusterMaxSpreadKm.
        var maxSpread = weighted.Count == 0
            ? 0
            : weighted.Max(s => AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                centroid.Value.Latitude,
                centroid.Value.Longitude,
                s.Sample.ObserverLatitude,
                s.Sample.ObserverLongitude));

        if (maxSpread > profile.GeographicClusterMaxSpreadKm)
            return null;

        // The winner has the most samples, then the lowest single RTT, then the ordinally smallest
        // trimmed code.
        var dominantCountry = top
            .Where(s => !string.IsNullOrWhiteSpace(s.CountryCode))
            .GroupBy(s => s.CountryCode.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .ThenBy(g => g.Min(s => s.RttMs))
            .ThenBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => g.Key)
            .FirstOrDefault();

        if (string.IsNullOrWhiteSpace(dominantCountry))
            return null;

        // The winning country still needs MinObserversInInferredCountry samples in the cluster.
        var countryCount = top.Count(s => dominantCountry.Equals(s.CountryCode, StringComparison.OrdinalIgnoreCase));
        return countryCount >= profile.MinObserversInInferredCountry ? dominantCountry : null;
    }

    /// <summary>
    /// Sums weights per normalized code, so three FR samples at 10 ms (0.3) beat one DE sample at 4
    /// ms (0.25); returns an empty string when no code normalizes.
    /// </summary>
    private static string InferDominantCountry(IReadOnlyList<WeightedSample> weightedSamples)
    {
        var scores = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var sample in weightedSamples)
        {
            var country = RipeAtlasCountryCodePolicy.Normalize(sample.Sample.CountryCode);
            if (country is null)
                continue;

            scores.TryGetValue(country, out var existing);
            scores[country] = existing + sample.Weight;
        }

        if (scores.Count == 0)
            return string.Empty;

        return scores.OrderByDescending(x => x.Value)
            .ThenBy(x => x.Key, StringComparer.Ordinal)
            .First().Key;
    }

    /// <summary>
    /// The best score wins with ordinal tie-breaking; a declared code is considered only if it has
    /// a score, found through the case-insensitive lookup, and is returned exactly as passed in.
    /// </summary>
    private static string InferCountry(IReadOnlyDictionary<string, double> countryScores, string? declaredCountryCode)
    {
        var bestCountry = countryScores.OrderByDescending(x => x.Value)
            .ThenBy(x => x.Key, StringComparer.Ordinal)
            .First().Key;

        if (string.IsNullOrWhiteSpace(declaredCountryCode))
            return bestCountry;

        if (!countryScores.TryGetValue(declaredCountryCode, out var declaredScore))
            return bestCountry;

        var bestScore = countryScores[bestCountry];
        if (declaredScore >= bestScore * DeclaredCountryStabilityMargin)
            return declaredCountryCode;

        return bestCountry;
    }

    /// <summary>
    /// Averages the raw degree values weighted by 1/RTT; an empty list or zero total weight gives
    /// null.
    /// </summary>
    private static (double Latitude, double Longitude)? ComputeWeightedCentroid(IReadOnlyList<WeightedSample> weightedSamples)
    {
        double sumLat = 0, sumLon = 0, sumWeight = 0;
        foreach (var sample in weightedSamples)
        {
            sumLat += sample.Sample.ObserverLatitude * sample.Weight;
            sumLon += sample.Sample.ObserverLongitude * sample.Weight;
            sumWeight += sample.Weight;
        }

        if (sumWeight <= 0)
            return null;

        return (sumLat / sumWeight, sumLon / sumWeight);
    }

    /// <summary>
    /// A failed search yields the default entry, whose null CountryCode signals no match.
    /// </summary>
    private static (double Latitude, double Longitude)? TryGetCatalogAnchor(string countryCode)
    {
        var entry = AtlasIsoCountryCatalog.All.FirstOrDefault(x =>
            countryCode.Equals(x.CountryCode, StringComparison.OrdinalIgnoreCase));
        if (entry.CountryCode is null)
            return null;

        return (entry.Latitude, entry.Longitude);
    }

    /// <summary>
    /// With two or more samples the radius is the larger of 50 + 10 × RTT standard deviation and
    /// the farthest observer distance + 25 km, clamped to the profile; RTTs 10 and 20 give mean 15,
    /// deviation 5, so 100, while a farthest observer at 120 km gives 145.
    /// </summary>
    private static double ComputeGeoRadiusKm(IReadOnlyList<WeightedSample> weightedSamples, AtlasRttTriangulationProfile profile)
    {
        var centroid = ComputeWeightedCentroid(weightedSamples);
        if (centroid is null)
            return profile.MinGeoRadiusKm;

        var rtts = weightedSamples.Select(s => s.Sample.RttMs).ToList();
        if (rtts.Count >= 2)
        {
            var mean = rtts.Average();
            var variance = rtts.Select(r => (r - mean) * (r - mean)).Average();
            var algorithmRadius = 50 + (Math.Sqrt(variance) * 10);
            var maxObserverDistance = weightedSamples.Select(s =>
                AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                    centroid.Value.Latitude,
                    centroid.Value.Longitude,
                    s.Sample.ObserverLatitude,
                    s.Sample.ObserverLongitude))
                .DefaultIfEmpty(profile.MinGeoRadiusKm)
                .Max();

            var raw = Math.Max(algorithmRadius, maxObserverDistance + 25d);
            return Math.Clamp(raw, profile.MinGeoRadiusKm, profile.MaxGeoRadiusKm);
        }

        // A single sample sits on its own centroid, so its distance is 0 and the radius becomes 25
        // km before clamping.
        var spread = weightedSamples
            .Select(s => AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                centroid.Value.Latitude,
                centroid.Value.Longitude,
                s.Sample.ObserverLatitude,
                s.Sample.ObserverLongitude))
            .DefaultIfEmpty(profile.MinGeoRadiusKm)
            .Max()
            + 25d;

        return Math.Clamp(spread, profile.MinGeoRadiusKm, profile.MaxGeoRadiusKm);
    }

    /// <summary>
    /// Pairs a sample with its 1/RTT weight, used for centroids, country scores and radii.
    /// </summary>
    private sealed record WeightedSample(AtlasRttTriangulationSample Sample, double Weight);
}
