namespace AlreLio.Atlas.Services;

/// <summary>
/// Per-landmark RTT summary after MAD outlier filtering (EF2) for triangulation recompute inputs.
/// </summary>
/// <param name="LandmarkId"><c>id_atlas_landmark</c> for these RTT samples.</param>
/// <param name="RttMsValues">RTT values in milliseconds after MAD filtering.</param>
public sealed record AtlasTriangulationLandmarkBatch(Guid LandmarkId, IReadOnlyList<double> RttMsValues);

/// <summary>
/// Per-hop per-observer median RTT prepared for triangulation convergence (M6 / M7).
/// </summary>
/// <param name="HopIp">Hop IPv4/IPv6 literal from the trace.</param>
/// <param name="ProbeSourceKind">Measurement origin (<c>trace_agent</c> or <c>ripe</c>).</param>
/// <param name="LandmarkId">Observer landmark when <paramref name="ProbeSourceKind"/> is <c>ripe</c>.</param>
/// <param name="SourceAgentId">Observer agent when <paramref name="ProbeSourceKind"/> is <c>trace_agent</c>.</param>
/// <param name="RttMs">Per-observer median RTT in milliseconds.</param>
public sealed record AtlasHopObserverRttMedian(
    string HopIp,
    string ProbeSourceKind,
    Guid? LandmarkId,
    Guid? SourceAgentId,
    double RttMs);

/// <summary>
/// Robust RTT aggregation (MAD EF2) shared by triangulation recompute and convergence preparation.
/// </summary>
internal static class AtlasTriangulationRttStatistics
{
    /// <summary>
    /// Returns 0 for an empty list; even counts average the two middle values, so 1, 2, 4, 9 gives
    /// 3.
    /// </summary>
    public static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        double[] sorted = values.OrderBy(x => x).ToArray();
        int mid = sorted.Length / 2;
        return sorted.Length % 2 == 0
            ? (sorted[mid - 1] + sorted[mid]) / 2
            : sorted[mid];
    }

    public static double MedianAbsoluteDeviation(IReadOnlyList<double> values, double median)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        // Absolute distances from the supplied median are sorted and their median taken: values 1,
        // 2, 9 around median 2 give distances 1, 0, 7 and a MAD of 1.
        double[] sorted = values.Select(v => Math.Abs(v - median)).OrderBy(x => x).ToArray();
        int mid = sorted.Length / 2;
        return sorted.Length % 2 == 0
            ? (sorted[mid - 1] + sorted[mid]) / 2
            : sorted[mid];
    }

    public static IReadOnlyList<double> FilterOutliers(IReadOnlyList<double> values, double madFactor)
    {
        if (values.Count == 0)
        {
            return Array.Empty<double>();
        }

        double median = Median(values);
        double mad = MedianAbsoluteDeviation(values, median);
        // A zero MAD, as when more than half the values are equal, would make every deviation an
        // outlier, so all values are kept.
        if (mad <= 0)
        {
            return values.ToList();
        }

        double threshold = madFactor * mad;
        // Values within madFactor times MAD of the median survive; with median 2, MAD 1 and factor
        // 2, the value 9 is removed.
        return values.Where(v => Math.Abs(v - median) <= threshold).ToList();
    }

    public static double PopulationStandardDeviation(IReadOnlyList<double> values)
    {
        if (values.Count == 0)
        {
            return 0;
        }

        double mean = values.Average();
        double sumSq = values.Sum(v =>
        {
            double d = v - mean;
            return d * d;
        });
        // Divides by the count, not count minus one, and returns 0 for an empty list.
        return Math.Sqrt(sumSq / values.Count);
    }
}
