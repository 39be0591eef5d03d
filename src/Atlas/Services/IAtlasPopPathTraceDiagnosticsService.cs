namespace AlreLio.Atlas.Services;

/// <summary>
/// Adds operator-facing diagnostics for PoP path visualization gaps (e.g. one direction present while
/// the reverse trace row is missing, or no qualifying successful full-path trace in the lookback window).
/// </summary>
public interface IAtlasPopPathTraceDiagnosticsService
{
    /// <summary>
    /// The missing flags say which direction to explain; the representative agents name the pair
    /// that was checked.
    /// </summary>
    Task<IReadOnlyList<string>> DiagnoseMissingTracesAsync(
        Guid fromPopId,
        Guid toPopId,
        IReadOnlyList<Guid> fromAgentIds,
        IReadOnlyList<Guid> toAgentIds,
        Guid fromRepresentativeAgentId,
        Guid toRepresentativeAgentId,
        bool outboundMissing,
        bool returnMissing,
        CancellationToken cancellationToken = default);
}
