/*
 * Create, read, update and delete contract for Atlas PoPs, exchanging request and response DTOs.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasPopMutationService
{
    Task<IReadOnlyList<AtlasPopResponse>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The nullable result lets an unmatched id produce null instead of a response.
    /// </summary>
    Task<AtlasPopResponse?> GetAsync(Guid id, CancellationToken cancellationToken = default);

    Task<AtlasPopResponse> AddAsync(CreateAtlasPopRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update returns a non-null response, unlike GetAsync.
    /// </summary>
    Task<AtlasPopResponse> UpdateAsync(Guid id, UpdateAtlasPopRequest request, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
