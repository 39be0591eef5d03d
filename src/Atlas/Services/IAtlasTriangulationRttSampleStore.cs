/*
 * Declares two asynchronous contracts for triangulation round-trip-time samples: a store that
 * inserts, lists, deletes and searches sample rows by hop IP, PoP or source agent, and an
 * aggregator that works per source agent. Both interfaces only fix signatures, so the querying,
 * filtering and aggregation behavior lives in their implementations. Every method takes an
 * optional cancellation token.
 */
using ClickHouse.Client.ADO;
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Implementations persist and query sample rows; the ClickHouse types in the signatures tie the
/// store to a ClickHouse backend.
/// </summary>
public interface IAtlasTriangulationRttSampleStore
{
    /// <summary>
    /// This overload takes a caller-supplied ClickHouseConnection, so the caller owns that
    /// connection; the overload below takes none and must get its own.
    /// </summary>
    Task InsertSamplesAsync(ClickHouseConnection connection, IReadOnlyList<AtlasTriangulationRttSampleRow> rows, CancellationToken cancellationToken = default);
    Task InsertSamplesAsync(IReadOnlyList<AtlasTriangulationRttSampleRow> rows, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AtlasTriangulationContributorObserverBatch>> ListHopContributorBatchesAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// This overload adds a UTC time window; samplesUntilUtc is nullable, so callers may pass no
    /// upper bound.
    /// </summary>
    Task<IReadOnlyList<AtlasTriangulationContributorObserverBatch>> ListHopContributorBatchesAsync(
        IReadOnlyList<string> hopIps,
        DateTime samplesSinceUtc,
        DateTime? samplesUntilUtc,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AtlasHopObserverRttMedian>> ListHopObserverRttMediansAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AtlasTriangulationContributorObserverBatch>> ListPopContributorBatchesAsync(
        Guid idAtlasPop,
        IReadOnlyList<Guid> sourceAgentIdsForPop,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Both Obsolete members produce build warnings at each call site and return
    /// AtlasPopTriangulationLandmarkBatch, so moving to ListPopContributorBatchesAsync also changes
    /// the result type.
    /// </summary>
    [Obsolete("Use ListPopContributorBatchesAsync.")]
    Task<IReadOnlyList<AtlasPopTriangulationLandmarkBatch>> ListPopLandmarkBatchesAsync(
        Guid idAtlasPop,
        IReadOnlyList<Guid> sourceAgentIdsForPop,
        CancellationToken cancellationToken = default);

    [Obsolete("Use ListPopContributorBatchesAsync.")]
    Task<IReadOnlyList<AtlasPopTriangulationLandmarkBatch>> ListPopRipeObserverBatchesAsync(
        Guid idAtlasPop,
        IReadOnlyList<Guid> sourceAgentIdsForPop,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AtlasTriangulationLandmarkBatch>> ListPopLandmarkBatchesForAgentAsync(
        Guid sourceAgentId,
        CancellationToken cancellationToken = default);
    Task DeleteForHopIpsAsync(IReadOnlyList<string> hopIps, CancellationToken cancellationToken = default);

    Task DeletePopSamplesForSourceAgentsAsync(IReadOnlyList<Guid> sourceAgentIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// excludeInternalTestRows defaults to true, so callers must pass false explicitly to include
    /// internal test rows.
    /// </summary>
    Task<IReadOnlyList<AtlasTriangulationRttSampleListItem>> ListRecentAsync(
        int limit,
        Guid? sourceAgentId = null,
        string? targetIp = null,
        string? probeSourceKind = null,
        string? targetKind = null,
        bool excludeInternalTestRows = true,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AtlasTriangulationContributorBestRttBackfillRow>> ListHopBestRttForBackfillAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> FindAlternateHopTargetIpsByLastTwoOctetsAsync(
        string requestedHopIp,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// The aggregator is keyed by source agent alone, unlike the store's hop-IP and PoP queries.
/// </summary>
public interface IAtlasTriangulationSampleAggregator
{
    /// <summary>
    /// minSamplesPerLandmark is optional and nullable, so callers may omit a per-landmark
    /// threshold.
    /// </summary>
    Task<IReadOnlyList<AtlasProbeResultItem>> ListAggregatedSamplesAsync(
        Guid sourceAgentId,
        int? minSamplesPerLandmark = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<AtlasTriangulationLandmarkBatch>> ListLandmarkBatchesAsync(
        Guid sourceAgentId,
        CancellationToken cancellationToken = default);

    Task DeleteSamplesForSourceAgentsAsync(IReadOnlyList<Guid> sourceAgentIds, CancellationToken cancellationToken = default);
}
