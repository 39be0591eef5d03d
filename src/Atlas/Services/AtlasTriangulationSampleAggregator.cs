/*
 * Reduces RTT samples to one median RTT probe result per landmark, after outlier filtering and a
 * minimum-count check. ListAggregatedSamplesAsync loads stored batches for one source agent and
 * passes them to AggregateLandmarkBatches with configured defaults. AggregateSamples first groups
 * raw probe results by the landmark id parsed from TestKey, then takes the same path, so stored
 * and raw samples are filtered identically. MergeLandmarkBatches pools several batch lists per
 * landmark, and ReadFloat64Array turns a database array column into doubles.
 */
using System.Data.Common;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

public sealed class AtlasTriangulationSampleAggregator : IAtlasTriangulationSampleAggregator
{
    private readonly IAtlasTriangulationRttSampleStore triangulationRttSampleStore;
    private readonly AtlasConfig atlasConfig;
    /// <summary>
    /// Each aggregated result's TestKey is this prefix plus the landmark id in "N" format, which is
    /// 32 hex digits without hyphens.
    /// </summary>
    private const string TriangulationTestKeyPrefix = "triangulation:";

    public AtlasTriangulationSampleAggregator(
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        AtlasConfig atlasConfig)
    {
        this.triangulationRttSampleStore = triangulationRttSampleStore;
        this.atlasConfig = atlasConfig;
    }

    public Task<IReadOnlyList<AtlasTriangulationLandmarkBatch>> ListLandmarkBatchesAsync(
        Guid sourceAgentId,
        CancellationToken cancellationToken = default)
    {
        return triangulationRttSampleStore.ListPopLandmarkBatchesForAgentAsync(
            sourceAgentId,
            cancellationToken);
    }

    public Task DeleteSamplesForSourceAgentsAsync(
        IReadOnlyList<Guid> sourceAgentIds,
        CancellationToken cancellationToken = default)
    {
        return triangulationRttSampleStore.DeletePopSamplesForSourceAgentsAsync(
            sourceAgentIds,
            cancellationToken);
    }

    public async Task<IReadOnlyList<AtlasProbeResultItem>> ListAggregatedSamplesAsync(
        Guid sourceAgentId,
        int? minSamplesPerLandmark = null,
        CancellationToken cancellationToken = default)
    {
        var batches = await ListLandmarkBatchesAsync(
            sourceAgentId,
            cancellationToken).ConfigureAwait(false);

        // A caller's minSamplesPerLandmark overrides the configured one only when it is non-null;
        // the outlier factor always comes from configuration.
        return AggregateLandmarkBatches(
            batches,
            atlasConfig.TriangulationOutlierMadFactor,
            minSamplesPerLandmark ?? atlasConfig.TriangulationMinSamplesPerLandmark);
    }

    internal static IReadOnlyList<AtlasProbeResultItem> AggregateSamples(
        IReadOnlyList<AtlasProbeResultItem> rawSamples,
        double outlierMadFactor,
        int minSamplesPerLandmark)
    {
        if (rawSamples.Count == 0)
        {
            return Array.Empty<AtlasProbeResultItem>();
        }

        var rttByLandmark = new Dictionary<Guid, List<double>>();

        foreach (var sample in rawSamples)
        {
            // Samples whose TestKey yields no landmark id are dropped without error.
            if (!AtlasGeoTriangulationEstimator.TryParseLandmarkId(sample.TestKey, out var landmarkId))
            {
                continue;
            }

            // This drops null, zero and negative RTTs, and NaN as well, because NaN > 0 is false
            // and the negated test passes.
            if (sample.RttMs is not { } rttMs || !(rttMs > 0))
            {
                continue;
            }

            if (!rttByLandmark.TryGetValue(landmarkId, out var values))
            {
                values = [];
                rttByLandmark[landmarkId] = values;
            }

            values.Add(rttMs);
        }

        return AggregateLandmarkBatches(
            rttByLandmark
                .Select(x => new AtlasTriangulationLandmarkBatch(
                    x.Key,
                    x.Value))
                .ToList(),
            outlierMadFactor,
            minSamplesPerLandmark);
    }

    /// <summary>
    /// Both outputs are zero whenever this returns false. Example: if filtering leaves 4 values and
    /// the minimum is 3, the median of those 4 is returned and usedSampleCount is 4; if it leaves
    /// 2, the landmark is rejected.
    /// </summary>
    internal static bool TryAggregateLandmarkBatch(
        AtlasTriangulationLandmarkBatch batch,
        double outlierMadFactor,
        int minSamplesPerLandmark,
        out double medianRttMs,
        out int usedSampleCount)
    {
        medianRttMs = 0;
        usedSampleCount = 0;

        var filtered = AtlasTriangulationRttStatistics.FilterOutliers(
            batch.RttMsValues,
            outlierMadFactor);

        if (filtered.Count < minSamplesPerLandmark)
        {
            return false;
        }

        medianRttMs = AtlasTriangulationRttStatistics.Median(filtered);
        usedSampleCount = filtered.Count;
        return true;
    }

    /// <summary>
    /// Batches for the same landmark, whether in one source or across sources, are concatenated
    /// into one list. The lists are created here, so AddRange never changes the input batches.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationLandmarkBatch> MergeLandmarkBatches(
        params IReadOnlyList<AtlasTriangulationLandmarkBatch>[] sources)
    {
        var rttByLandmark = new Dictionary<Guid, List<double>>();

        foreach (var source in sources)
        {
            foreach (var batch in source)
            {
                if (!rttByLandmark.TryGetValue(batch.LandmarkId, out var values))
                {
                    values = [];
                    rttByLandmark[batch.LandmarkId] = values;
                }

                values.AddRange(batch.RttMsValues);
            }
        }

        return rttByLandmark
            .Select(x => new AtlasTriangulationLandmarkBatch(x.Key, x.Value))
            .ToList();
    }

    internal static IReadOnlyList<AtlasProbeResultItem> AggregateLandmarkBatches(
        IReadOnlyList<AtlasTriangulationLandmarkBatch> batches,
        double outlierMadFactor,
        int minSamplesPerLandmark)
    {
        if (batches.Count == 0)
        {
            return Array.Empty<AtlasProbeResultItem>();
        }

        var samples = new List<AtlasProbeResultItem>();
        // One timestamp is shared by every result of a call and marks when aggregation ran, not
        // when the samples were taken.
        var now = DateTime.UtcNow;

        foreach (var batch in batches)
        {
            // Landmarks with too few samples after filtering are left out entirely, so the result
            // can be shorter than the input.
            if (!TryAggregateLandmarkBatch(
                    batch,
                    outlierMadFactor,
                    minSamplesPerLandmark,
                    out var medianRttMs,
                    out _))
            {
                continue;
            }

            // Protocol, IP version and status are fixed here, whatever the stored samples carried.
            samples.Add(new AtlasProbeResultItem
            {
                TimestampUtc = now,
                TestKey = $"{TriangulationTestKeyPrefix}{batch.LandmarkId:N}",
                ProtocolKind = AtlasProtocolKind.Icmp,
                IpVersionKind = AtlasIpVersionKind.Ipv4,
                StatusKind = AtlasProbeStatusKind.Success,
                RttMs = medianRttMs
            });
        }

        return samples;
    }

    /// <summary>
    /// As an iterator, this reads nothing until it is enumerated, so it must be consumed while the
    /// reader is still on the row. A database null yields no values.
    /// </summary>
    internal static IEnumerable<double> ReadFloat64Array(DbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
        {
            yield break;
        }

        var raw = reader.GetValue(ordinal);
        switch (raw)
        {
            case double[] doubles:
                foreach (var value in doubles)
                {
                    yield return value;
                }

                yield break;
            case float[] floats:
                foreach (var value in floats)
                {
                    yield return value;
                }

                yield break;
            // Elements that are neither double nor float, such as DBNull, are skipped silently.
            case object[] objects:
                foreach (var item in objects)
                {
                    if (item is double d)
                    {
                        yield return d;
                    }
                    else if (item is float f)
                    {
                        yield return f;
                    }
                }

                yield break;
            // The double[] case comes first even though double[] also matches this one. Any value
            // type not matched here yields an empty sequence.
            case IEnumerable<double> enumerable:
                foreach (var value in enumerable)
                {
                    yield return value;
                }

                yield break;
        }
    }
}
