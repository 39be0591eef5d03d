using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// ASN lookups for observed IPv4 addresses, cached in <c>atlas_asn_enrichment_cache</c>.
/// </summary>
public interface IAtlasAsnEnrichmentService
{
    /// <summary>
    /// Stores the agent's inventory as its latest snapshot, with the primary ASN of its public address.
    /// </summary>
    Task EnrichInventoryAsync(Guid agentId, AtlasNetworkInventoryRequest inventory, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no kept record names the address's ASN.
    /// </summary>
    Task<int?> ResolveAsnForIpAsync(string ipv4, CancellationToken cancellationToken = default);
}
