/*
 * Picks the observers whose round-trip times sit closest to the fastest one, as the group used to
 * place a target. ListLowRttCluster ranks valid samples by RTT and keeps those within a gap above
 * the fastest, a gap that ComputeMaxRttGapMs derives. It then returns the first few of them. When
 * the fastest RTT is under 2 ms, it instead searches candidate subsets produced by
 * EnumerateSubsets and scored by TryPickMostCoherentSubset, looking for the group of observers
 * lying closest together. No state is kept between calls.
 */
namespace AlreLio.Atlas.Services;

internal static class AtlasRttClusterSelection
{
    internal const double MinRttClusterGapMs = 5.0;
    internal const double MinRttClusterFloorMs = 2.0;
    internal const double RttClusterMultiplier = 2.0;

    /// <summary>
    /// Clamps twice the fastest RTT into the range 2 to 5 ms: 0.5 ms gives 2, 1.5 ms gives 3, and
    /// 10 ms gives 5.
    /// </summary>
    internal static double ComputeMaxRttGapMs(double minRttMs)
        => Math.Min(MinRttClusterGapMs, Math.Max(MinRttClusterFloorMs, minRttMs * RttClusterMultiplier));

    internal static List<AtlasRttTriangulationSample> ListLowRttCluster(
        IReadOnlyList<AtlasRttTriangulationSample> samples,
        int topCount)
    {
        if (topCount <= 0 || samples.Count == 0)
        {
            return [];
        }

        // Samples with non-positive RTT or NaN coordinates are dropped; ties on RTT are ordered by
        // observer key, with a null key sorting as empty, so the ranking is the same on every
        // call.
        var ranked = samples
            .Where(s => s.RttMs > 0 && !double.IsNaN(s.ObserverLatitude) && !double.IsNaN(s.ObserverLongitude))
            .OrderBy(s => s.RttMs)
            .ThenBy(s => s.ObserverKey ?? string.Empty, StringComparer.Ordinal)
            .ToList();

        if (ranked.Count == 0)
        {
            return [];
        }

        var floorRtt = ranked[0].RttMs;
        var maxRtt = floorRtt + ComputeMaxRttGapMs(floorRtt);
        // With a fastest RTT of 1.0 ms the cutoff is 3.0 ms; at most max(topCount, 8) samples are
        // kept, which bounds the subset search below.
        var candidates = ranked.Where(s => s.RttMs <= maxRtt).Take(Math.Max(topCount, 8)).ToList();
        var take = Math.Min(topCount, candidates.Count);

        // The search runs only for floors under 2 ms and more than three picks; it tries the
        // largest size first and shrinks to three, returning the first size whose best group spans
        // at most 500 km, else falling back to plain RTT order.
        if (floorRtt < MinRttClusterFloorMs && take > 3)
        {
            for (var subset = take; subset >= 3; subset--)
            {
                var picked = TryPickMostCoherentSubset(candidates, subset);
                if (picked is not null)
                {
                    return picked;
                }
            }
        }

        return candidates.Take(take).ToList();
    }

    /// <summary>
    /// Scores every combination of the given size by the largest great-circle distance from its
    /// inverse-RTT weighted centroid to a member, keeping the smallest; spreads within 1e-6 km fall
    /// back to the lower RTT sum, and an earlier combination wins exact ties. Returns null when the
    /// best spread exceeds 500 km.
    /// </summary>
    private static List<AtlasRttTriangulationSample>? TryPickMostCoherentSubset(
        List<AtlasRttTriangulationSample> candidates,
        int subsetSize)
    {
        if (subsetSize <= 0 || candidates.Count < subsetSize)
        {
            return null;
        }

        List<AtlasRttTriangulationSample>? best = null;
        var bestSpread = double.MaxValue;
        var bestRttSum = double.MaxValue;

        foreach (var subset in EnumerateSubsets(candidates, subsetSize))
        {
            var latSum = 0d;
            var lonSum = 0d;
            var weightSum = 0d;
            var rttSum = 0d;
            foreach (var sample in subset)
            {
                // A 1 ms observer weighs twice as much as a 2 ms one, pulling the centroid toward
                // the fastest observers.
                var weight = 1d / sample.RttMs;
                latSum += sample.ObserverLatitude * weight;
                lonSum += sample.ObserverLongitude * weight;
                weightSum += weight;
                rttSum += sample.RttMs;
            }

            if (weightSum <= 0)
            {
                continue;
            }

            var centroidLat = latSum / weightSum;
            var centroidLon = lonSum / weightSum;

            var spreadKm = 0d;
            foreach (var sample in subset)
            {
                spreadKm = Math.Max(
                    spreadKm,
                    AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                        centroidLat,
                        centroidLon,
                        sample.ObserverLatitude,
                        sample.ObserverLongitude));
            }

            if (spreadKm < bestSpread - 1e-6 ||
                (Math.Abs(spreadKm - bestSpread) < 1e-6 && rttSum < bestRttSum))
            {
                bestSpread = spreadKm;
                bestRttSum = rttSum;
                best = subset.ToList();
            }
        }

        return bestSpread <= 500d ? best : null;
    }

    /// <summary>
    /// Yields each combination in index order through a recursive iterator that fills one shared
    /// buffer; every yielded subset is a copy, so callers may keep it after the buffer changes.
    /// </summary>
    private static IEnumerable<IReadOnlyList<AtlasRttTriangulationSample>> EnumerateSubsets(
        IReadOnlyList<AtlasRttTriangulationSample> candidates,
        int subsetSize)
    {
        var buffer = new AtlasRttTriangulationSample[subsetSize];

        IEnumerable<IReadOnlyList<AtlasRttTriangulationSample>> Enumerate(int start, int depth)
        {
            if (depth == subsetSize)
            {
                yield return buffer.ToArray();
                yield break;
            }

            // The bound leaves room for the remaining slots: with 5 candidates and size 3, depth 0
            // stops at index 2.
            for (var i = start; i <= candidates.Count - (subsetSize - depth); i++)
            {
                buffer[depth] = candidates[i];
                foreach (var subset in Enumerate(i + 1, depth + 1))
                {
                    yield return subset;
                }
            }
        }

        return Enumerate(0, 0);
    }
}
