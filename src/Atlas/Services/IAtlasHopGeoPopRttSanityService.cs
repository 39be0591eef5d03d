using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// After a path trace, detects Atlas router geo estimates that are too close to the agent
/// (e.g. triangulated "Netherlands" while ping is 500 ms) and re-enqueues RIPE refinement.
/// </summary>
public interface IAtlasHopGeoPopRttSanityService
{
    /// <summary>
    /// targetAgentId is null when the trace did not end at a known agent.
    /// </summary>
    Task SanitizeHopsAfterTracerouteAsync(
        Guid sourceAgentId,
        Guid? targetAgentId,
        IReadOnlyList<AtlasTracerouteHopItem> hops,
        CancellationToken cancellationToken = default);
}
