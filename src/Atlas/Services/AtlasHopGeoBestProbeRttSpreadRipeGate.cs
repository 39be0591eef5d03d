/*
 * Decides whether a hop IP needs worldwide (RIPE) discovery by comparing its two fastest
 * contributor best-RTT values. Contributor RTTs arrive three ways: stored rows fetched by hop IP,
 * rows already in memory, or raw observer batches that are first aggregated per batch with an
 * outlier MAD factor. Each path drops entries without a contributor identity, then feeds one
 * private evaluator. That evaluator sorts the RTTs, takes the gap between first and second, and
 * flags RIPE when the gap exceeds the configured threshold.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Atlas.Services;

/// <summary>
/// On-demand lookups for contributor best-RTT gating (DB rows or in-memory batches).
/// </summary>
internal sealed record AtlasHopGeoBestProbeRttSpreadEvaluation(
    bool RequiresRipe,
    double BestMedianMs,
    double SecondBestMedianMs,
    double SpreadMs,
    int ProbeCount
);

internal static class AtlasHopGeoBestProbeRttSpreadRipeGate
{
    /// <summary>
    /// Fetches rows for this single hop IP only, then evaluates them exactly like rows supplied in
    /// memory.
    /// </summary>
    internal static async Task<AtlasHopGeoBestProbeRttSpreadEvaluation> EvaluateAsync(
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        string hopIp,
        AtlasConfig atlasConfig,
        CancellationToken cancellationToken
    )
    {
        var rows = await contributorBestRtt
            .ListForHopTargetsAsync([hopIp], cancellationToken)
            .ConfigureAwait(false);
        return EvaluateFromBestRows(rows, atlasConfig);
    }

    internal static async Task<bool> RequiresWorldwideDiscoveryAsync(
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        string hopIp,
        AtlasConfig atlasConfig,
        CancellationToken cancellationToken
    )
    {
        var evaluation = await EvaluateAsync(contributorBestRtt, hopIp, atlasConfig, cancellationToken)
            .ConfigureAwait(false);
        return evaluation.RequiresRipe;
    }

    internal static bool RequiresWorldwideDiscovery(
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> rows,
        AtlasConfig atlasConfig
    ) => EvaluateFromBestRows(rows, atlasConfig).RequiresRipe;

    /// <summary>
    /// Uses the configured outlier MAD factor; the overload below lets a caller supply a different
    /// factor.
    /// </summary>
    internal static AtlasHopGeoBestProbeRttSpreadEvaluation EvaluateFromBatches(
        IReadOnlyList<AtlasTriangulationContributorObserverBatch> batches,
        AtlasConfig atlasConfig
    ) =>
        EvaluateFromBatches(batches, atlasConfig, atlasConfig.TriangulationOutlierMadFactor);

    internal static AtlasHopGeoBestProbeRttSpreadEvaluation EvaluateFromBatches(
        IReadOnlyList<AtlasTriangulationContributorObserverBatch> batches,
        AtlasConfig atlasConfig,
        double outlierMadFactor
    )
    {
        var bestRtts = new List<double>();
        foreach (var b in batches)
        {
            if (!HasContributorIdentity(b))
                continue;

            // A minimum of one sample lets even a single-sample batch yield a best RTT; batches
            // that fail aggregation are skipped. A null LandmarkId becomes Guid.Empty here.
            if (
                AtlasTriangulationSampleAggregator.TryAggregateLandmarkBatch(
                    new AtlasTriangulationLandmarkBatch(
                        b.LandmarkId ?? Guid.Empty,
                        b.RttMsValues
                    ),
                    outlierMadFactor,
                    minSamplesPerLandmark: 1,
                    out var bestRtt,
                    out _
                )
            )
            {
                bestRtts.Add(bestRtt);
            }
        }

        return EvaluateFromContributorRtts(bestRtts, atlasConfig);
    }

    internal static AtlasHopGeoBestProbeRttSpreadEvaluation EvaluateFromBestRows(
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> rows,
        AtlasConfig atlasConfig
    )
    {
        // The identity check for rows comes from the shared rules class, unlike batches, which use
        // the local HasContributorIdentity. Non-positive RTTs are dropped so they cannot become
        // the best value.
        var bestRtts = rows.Where(r =>
                AtlasTriangulationContributorBestRttRules.HasContributorIdentity(
                    r.ProbeSourceKind,
                    r.SourceAgentId,
                    r.LandmarkId
                )
            )
            .Select(r => r.BestRttMs)
            .Where(rtt => rtt > 0)
            .ToList();
        return EvaluateFromContributorRtts(bestRtts, atlasConfig);
    }

    private static AtlasHopGeoBestProbeRttSpreadEvaluation EvaluateFromContributorRtts(
        IReadOnlyList<double> bestRtts,
        AtlasConfig atlasConfig
    )
    {
        // With zero or one contributor there is no spread to measure, so RIPE is not required.
        // BestMedianMs carries the single value, or 0 when the list is empty.
        if (bestRtts.Count < 2)
        {
            return new AtlasHopGeoBestProbeRttSpreadEvaluation(
                RequiresRipe: false,
                BestMedianMs: bestRtts.Count == 1 ? bestRtts[0] : 0,
                SecondBestMedianMs: 0,
                SpreadMs: 0,
                ProbeCount: bestRtts.Count
            );
        }

        var ordered = bestRtts.OrderBy(x => x).ToList();
        var best = ordered[0];
        var second = ordered[1];
        // Example: RTTs 40, 12, 15 sort to 12, 15, 40, giving a spread of 3. RIPE is required only
        // if the threshold is below 3, because the comparison is strict.
        var spread = second - best;
        return new AtlasHopGeoBestProbeRttSpreadEvaluation(
            spread > atlasConfig.HopGeoBestProbeRttSpreadRequireRipeMs,
            best,
            second,
            spread,
            bestRtts.Count
        );
    }

    /// <summary>
    /// Mesh batches need a non-empty source agent, and "ripe" batches need a non-empty landmark.
    /// Any other kind passes if either id is non-empty. Kind matching is ordinal and
    /// case-sensitive.
    /// </summary>
    private static bool HasContributorIdentity(AtlasTriangulationContributorObserverBatch batch)
    {
        if (string.Equals(batch.ProbeSourceKind, "mesh", StringComparison.Ordinal))
            return batch.SourceAgentId is not null && batch.SourceAgentId != Guid.Empty;
        if (string.Equals(batch.ProbeSourceKind, "ripe", StringComparison.Ordinal))
            return batch.LandmarkId is not null && batch.LandmarkId != Guid.Empty;
        return (batch.SourceAgentId is not null && batch.SourceAgentId != Guid.Empty)
            || (batch.LandmarkId is not null && batch.LandmarkId != Guid.Empty);
    }
}
