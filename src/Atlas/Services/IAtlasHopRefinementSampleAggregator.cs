namespace AlreLio.Atlas.Services;

/// <summary>
/// Aggregates RIPE ping+ASN landmark rows by vantage agent for Atlas hop geo triangulation.
/// </summary>
public interface IAtlasHopRefinementSampleAggregator
{
    /// <summary>
    /// Returns one batch per vantage agent for a single hop.
    /// </summary>
    Task<IReadOnlyList<AtlasHopRefinementObserverBatch>> ListObserverBatchesAsync(
        string hopIp,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Multi-hop form of ListObserverBatchesAsync.
    /// </summary>
    Task<IReadOnlyList<AtlasHopRefinementObserverBatch>> ListObserverBatchesForHopIpsAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns sample counts per PoP and hop, not the samples themselves.
    /// </summary>
    Task<IReadOnlyList<AtlasHopRefinementPopSampleRow>> ListPopHopRefinementSampleCountsAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);
}
