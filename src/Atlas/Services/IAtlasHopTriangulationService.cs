using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Estimates public router (hop IP) geolocation from RIPE Atlas ping samples toward known Atlas PoPs.
/// </summary>
public interface IAtlasHopTriangulationService
{
    /// <summary>
    /// Refines the hop geo estimates that can be built from the given source agent's samples.
    /// </summary>
    Task RefineFromSamplesAsync(
        Guid sourceAgentId,
        IReadOnlyList<AtlasProbeResultItem> samples,
        CancellationToken cancellationToken = default);
}
