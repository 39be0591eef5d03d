/*
 * Contract to list, add and delete Atlas subnets; unlike PoPs and regions, it has no update.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasSubnetMutationService
{
    Task<IReadOnlyList<AtlasSubnetResponse>> ListAsync(CancellationToken cancellationToken = default);

    Task<AtlasSubnetResponse> AddAsync(CreateAtlasSubnetRequest request, CancellationToken cancellationToken = default);

    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}
