/*
 * List, add, update and delete contract for Atlas regions, using request and response DTOs.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasRegionMutationService
{
    Task<IReadOnlyList<AtlasRegionResponse>> ListAsync(CancellationToken cancellationToken = default);

    Task<AtlasRegionResponse> AddAsync(CreateAtlasRegionRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update and delete address a region by its Guid id.
    /// </summary>
    Task<AtlasRegionResponse> UpdateAsync(Guid id, UpdateAtlasRegionRequest request, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
