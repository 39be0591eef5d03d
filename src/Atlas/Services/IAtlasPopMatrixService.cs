/*
 * Computes the PoP matrix response in one call with no inputs.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasPopMatrixService
{
    Task<AtlasPopMatrixResponse> ComputeAsync(CancellationToken cancellationToken = default);
}
