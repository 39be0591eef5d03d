/*
 * Resolves an IPv4 address to a hostname; the result may be null.
 */
namespace AlreLio.Atlas.Services;

public interface IAtlasPtrResolutionService
{
    Task<string?> ResolveHostnameAsync(string ipv4, CancellationToken cancellationToken = default);
}
