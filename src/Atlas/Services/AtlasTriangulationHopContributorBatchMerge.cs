/*
 * Combines two lists of contributor batches into one, summing sample counts per key of probe
 * source kind, landmark, source agent and sample kind, and keeping the latest detection time per
 * key. If either list is empty, the other is returned as it is. Otherwise every batch from both
 * lists is folded into one dictionary, and the merged batches are rebuilt with empty RTT arrays.
 */
namespace AlreLio.Atlas.Services;

internal static class AtlasTriangulationHopContributorBatchMerge
{
    /// <summary>
    /// Merges unified RIPE triangulation rows with legacy mesh <c>Add-Sample</c> hop votes so operator contributor panels
    /// retain RIPE probe attribution while still counting Rust mesh votes until the legacy path is retired.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationContributorObserverBatch> Merge(
        IReadOnlyList<AtlasTriangulationContributorObserverBatch> unified,
        IReadOnlyList<AtlasTriangulationContributorObserverBatch> legacyMesh)
    {
        // These early returns skip aggregation, so only on these paths do zero-count batches and
        // RTT values reach the caller.
        if (legacyMesh.Count == 0)
        {
            return unified;
        }

        if (unified.Count == 0)
        {
            return legacyMesh;
        }

        // Batches from both lists whose four key parts match share one entry, regardless of which
        // list they came from.
        Dictionary<(string ProbeSourceKind, Guid? LandmarkId, Guid? SourceAgentId, string SampleKind), (int SampleCount, DateTime? LastSampleDetectedAtUtc)> aggregates =
            new();

        foreach (AtlasTriangulationContributorObserverBatch batch in unified.Concat(legacyMesh))
        {
            // Zero-count batches are dropped, so a key seen only in such batches yields no output
            // batch.
            if (batch.EffectiveSampleCount == 0)
            {
                continue;
            }

            // A blank sample kind is filled in before keying: a unified "ripe" row with no kind
            // merges with a legacy row that has an explicit "ripe" kind and the same ids.
            string sampleKind = ResolveMergeSampleKind(batch);
            (string, Guid?, Guid?, string) key = (batch.ProbeSourceKind, batch.LandmarkId, batch.SourceAgentId, sampleKind);
            if (!aggregates.TryGetValue(key, out (int SampleCount, DateTime? LastSampleDetectedAtUtc) current))
            {
                current = (0, null);
            }

            current.SampleCount += batch.EffectiveSampleCount;
            // Nulls are ignored here, so (null, t) gives t and a key stays null only if every
            // batch for it had no time.
            current.LastSampleDetectedAtUtc = MaxUtc(current.LastSampleDetectedAtUtc, batch.LastSampleDetectedAtUtc);
            aggregates[key] = current;
        }

        // Output order follows dictionary enumeration, and the per-sample RTT values are
        // discarded.
        return aggregates
            .Select(entry => new AtlasTriangulationContributorObserverBatch(
                entry.Key.ProbeSourceKind,
                entry.Key.LandmarkId,
                entry.Key.SourceAgentId,
                Array.Empty<double>(),
                entry.Key.SampleKind,
                entry.Value.LastSampleDetectedAtUtc,
                entry.Value.SampleCount))
            .ToList();
    }

    private static string ResolveMergeSampleKind(AtlasTriangulationContributorObserverBatch batch)
    {
        if (!string.IsNullOrWhiteSpace(batch.SampleKind))
        {
            return batch.SampleKind;
        }

        return string.Equals(batch.ProbeSourceKind, "ripe", StringComparison.Ordinal) ? "ripe" : "mesh_hop";
    }

    private static DateTime? MaxUtc(DateTime? left, DateTime? right)
    {
        if (!left.HasValue)
        {
            return right;
        }

        if (!right.HasValue)
        {
            return left;
        }

        // On equal times the left value is returned.
        return left.Value >= right.Value ? left : right;
    }
}
