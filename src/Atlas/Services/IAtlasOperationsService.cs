/*
 * Contract that builds the Atlas operations response, taking no parameters.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasOperationsService
{
    Task<AtlasOperationsResponse> GetOperationsAsync(CancellationToken cancellationToken = default);
}
