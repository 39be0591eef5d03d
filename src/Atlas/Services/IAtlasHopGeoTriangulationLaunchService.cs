using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Launches RIPE Atlas ping measurements from high-RTT observer agents to a router hop IP.
/// </summary>
public interface IAtlasHopGeoTriangulationLaunchService
{
    /// <summary>
    /// requestedBy is optional and names who started the launch.
    /// </summary>
    Task<AtlasHopGeoTriangulationLaunchResponse> LaunchAsync(
        string hopIp,
        string? requestedBy,
        CancellationToken cancellationToken = default);
}
