/*
 * Lists traceroute hop discovery responses, with no filter or paging parameters.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasTracerouteHopDiscoveryListingService
{
    Task<IReadOnlyList<AtlasTracerouteHopDiscoveryResponse>> ListAsync(
        CancellationToken cancellationToken = default);
}
