/*
 * Replaces the DNS domains in a given config with those stored for a tenant, which defaults to
 * "default".
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence;

public interface IAppConfigRepository
{
  void ReplaceDNSDomainsFromDatabase(AppConfig baseConfig, string tenantId = "default");
}
