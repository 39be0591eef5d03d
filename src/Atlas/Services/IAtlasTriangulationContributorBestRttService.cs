/*
 * Keeps per-contributor best RTT rows, which are upserted from RTT sample rows and listed either
 * for hop targets or for one PoP target. Backfill covers hop targets only and returns an int.
 */
namespace AlreLio.Atlas.Services;

public interface IAtlasTriangulationContributorBestRttService
{
    Task UpsertFromSampleRowsAsync(
        IReadOnlyList<AtlasTriangulationRttSampleRow> rows,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AtlasTriangulationContributorBestRttRow>> ListForHopTargetsAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A PoP target is addressed by a single Guid, whereas hop targets are given as a list of IP
    /// strings.
    /// </summary>
    Task<IReadOnlyList<AtlasTriangulationContributorBestRttRow>> ListForPopTargetAsync(
        Guid idAtlasPop,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Repopulates summary rows from ClickHouse when Postgres has none (legacy ingests before summary writes).
    /// </summary>
    Task<int> BackfillHopTargetsFromClickHouseAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);
}
