/*
 * Sums effective sample counts from observer batches into a dictionary keyed by a normalized
 * observer identity. It then resolves each row's sample count either from that lookup or from the
 * row's own total. Batches and best-RTT rows pass through the same key normalization, so a row
 * still finds its batches when one side carries Guid.Empty or a blank sample kind where the other
 * has null or the default kind.
 */
namespace AlreLio.Atlas.Services;

/// <summary>
/// Aligns best-effort rollup <c>probe_count</c> with batch-level <c>SUM(sample_count)</c> per observer/source in triangulation windows.
/// </summary>
internal static class AtlasTriangulationContributorWindowSampleCounts
{
    internal static Dictionary<ContributorObserverKey, int> BuildLookup(
        IReadOnlyList<AtlasTriangulationContributorObserverBatch> batches)
    {
        var bySource = new Dictionary<ContributorObserverKey, int>();
        foreach (var batch in batches)
        {
            // Zero-count batches add no key, so a row whose batches all had zero resolves to 0
            // through the missing-key path rather than from a stored zero.
            if (batch.EffectiveSampleCount == 0)
            {
                continue;
            }

            var key = ContributorObserverKey.FromBatch(batch);
            // A missing key leaves current at 0, so two batches with the same key and counts 3 and
            // 5 accumulate to 8.
            bySource.TryGetValue(key, out var current);
            bySource[key] = current + batch.EffectiveSampleCount;
        }

        return bySource;
    }

    internal static int ResolveSampleCount(
        AtlasTriangulationContributorBestRttRow row,
        IReadOnlyDictionary<ContributorObserverKey, int>? windowCounts,
        bool useWindowCounts)
    {
        if (!useWindowCounts || windowCounts is null)
        {
            return row.SampleCountTotal;
        }

        var key = ContributorObserverKey.FromBestRow(row);
        // When window counts are in use, a row with no matching batch gets 0 rather than its own
        // total.
        return windowCounts.TryGetValue(key, out var resolved) ? resolved : 0;
    }

    internal static int SumWindowCounts(
        IReadOnlyDictionary<ContributorObserverKey, int> windowCounts)
        => windowCounts.Values.Sum();

    internal readonly record struct ContributorObserverKey(
        string ProbeSourceKind,
        Guid? LandmarkId,
        Guid? SourceAgentId,
        string SampleKind)
    {
        internal static ContributorObserverKey FromBatch(AtlasTriangulationContributorObserverBatch batch)
            => new(
                batch.ProbeSourceKind,
                NormalizeGuid(batch.LandmarkId),
                NormalizeGuid(batch.SourceAgentId),
                NormalizeSampleKind(batch.ProbeSourceKind, batch.SampleKind));

        internal static ContributorObserverKey FromBestRow(AtlasTriangulationContributorBestRttRow row)
            => new(
                row.ProbeSourceKind,
                NormalizeGuid(row.LandmarkId),
                NormalizeGuid(row.SourceAgentId),
                NormalizeSampleKind(row.ProbeSourceKind, row.SampleKind));

        private static Guid? NormalizeGuid(Guid? value)
            => value is null || value.Value == Guid.Empty ? null : value.Value;

        /// <summary>
        /// A non-blank kind is only trimmed; a blank one with source kind "ripe" becomes "ripe",
        /// and any other source kind gives "mesh_hop", with the "ripe" check being case-sensitive.
        /// </summary>
        private static string NormalizeSampleKind(string probeSourceKind, string? sampleKind)
        {
            if (!string.IsNullOrWhiteSpace(sampleKind))
            {
                return sampleKind.Trim();
            }

            return string.Equals(probeSourceKind, "ripe", StringComparison.Ordinal)
                ? "ripe"
                : "mesh_hop";
        }
    }
}
