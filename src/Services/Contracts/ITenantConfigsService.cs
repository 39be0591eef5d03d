/*
 * Contract for a tenant's configuration entries within one config store: listing them by app name,
 * switches and filter, upserting entries, and reading or upserting version information.
 */
using AlreLio.Models;

namespace AlreLio.Services.Contracts;

public interface ITenantConfigsService
{
    Task<IEnumerable<TenantConfig>> ListTenantConfigsAsync(Guid tenantId, Guid configStoreId, string appName, string switches, string filter);
    Task UpsertTenantConfigAsync(Guid tenantId, Guid configStoreId, TenantConfig tenantConfig);
    Task<TenantConfigVersion> GetTenantConfigVersionAsync(Guid tenantId, Guid configStoreId);
    Task UpsertTenantConfigVersionAsync(Guid tenantId, Guid configStoreId, TenantConfigVersion tenantConfig);
}
