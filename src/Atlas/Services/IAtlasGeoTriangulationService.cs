using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Records PoP RTT samples and turns them into triangulated PoP coordinates, persisted or computed
/// only.
/// </summary>
public interface IAtlasGeoTriangulationService
{
    /// <summary>
    /// Stores one probe result as an RTT sample for the source agent's PoP triangulation.
    /// </summary>
    Task RecordRttSampleAsync(
        Guid sourceAgentId,
        AtlasProbeResultItem result,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Refines atlas_pop coordinates from trilateration when ≥3 landmark-to-PoP RTT samples exist.
    /// </summary>
    Task<bool> RefinePopFromTriangulationSamplesAsync(
        Guid sourceAgentId,
        IReadOnlyList<AtlasProbeResultItem> samples,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reloads samples for the PoP from ClickHouse (after traceroute + ping in the same orchestrator run)
    /// and refines coordinates when ≥3 vantages exist.
    /// </summary>
    Task<bool> RefinePopFromClickHouseSamplesAsync(
        Guid sourceAgentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// When skipPriorBlend is true, the prior coordinates are not blended into the result.
    /// </summary>
    Task<bool> RefinePopFromClickHouseSamplesAsync(
        Guid sourceAgentId,
        bool skipPriorBlend,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Triangulated PoP position without persisting (plan building, API estimate when GUID is a PoP).
    /// </summary>
    Task<AtlasRttGeoEstimate?> TryComputePopEstimateAsync(
        Guid sourceAgentId,
        CancellationToken cancellationToken = default);
}
