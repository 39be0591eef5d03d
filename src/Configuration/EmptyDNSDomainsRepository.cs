using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;

namespace AlreLio.Configuration;

/// <summary>
/// The catalogue before the database exists: the replacement leaves no DNS providers and no
/// DNS domains, as the database repository does with no rows.
/// </summary>
public sealed class EmptyDNSDomainsRepository : IAppConfigRepository
{
    public void ReplaceDNSDomainsFromDatabase(AppConfig baseConfig, string tenantId = "default")
    {
        baseConfig.DNSProviders = new();
        baseConfig.DNSDomains = new();
    }
}
