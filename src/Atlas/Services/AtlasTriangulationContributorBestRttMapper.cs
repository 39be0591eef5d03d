
/*
 * Converts best round-trip-time rows into observer batches, one per row, each holding the row's
 * single best RTT as its only sample.
 */
namespace AlreLio.Atlas.Services;

internal static class AtlasTriangulationContributorBestRttMapper
{
    internal static AtlasTriangulationContributorObserverBatch ToObserverBatch(AtlasTriangulationContributorBestRttRow row)
    {
        return new AtlasTriangulationContributorObserverBatch(
            row.ProbeSourceKind,
            row.LandmarkId,
            row.SourceAgentId,
            [row.BestRttMs],
            row.SampleKind,
            row.BestDetectedAtUtc);
    }

    internal static IReadOnlyList<AtlasTriangulationContributorObserverBatch> ToObserverBatches(
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> rows)
    {
        // Keeps input order and builds the list eagerly; an empty input gives an empty list.
        return rows
            .Select(ToObserverBatch)
            .ToList();
    }
}
