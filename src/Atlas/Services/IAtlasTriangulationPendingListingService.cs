/*
 * Lists pending triangulation work as one non-null response with no inputs.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasTriangulationPendingListingService
{
    Task<AtlasTriangulationPendingListResponse> ListAsync(CancellationToken cancellationToken = default);
}
