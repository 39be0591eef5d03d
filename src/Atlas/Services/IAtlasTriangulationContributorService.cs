/*
 * Lists triangulation contributors for one PoP id or one hop IP; either result may be null.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasTriangulationContributorService
{
    Task<AtlasTriangulationContributorsResponse?> ListForPopAsync(
        Guid idAtlasPop,
        CancellationToken cancellationToken = default);

    Task<AtlasTriangulationContributorsResponse?> ListForHopAsync(
        string hopIp,
        CancellationToken cancellationToken = default);
}
