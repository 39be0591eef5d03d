/*
 * Contract to list a tenant's config store settings, with or without values, and to update them
 * per store.
 */
using AlreLio.Models;

namespace AlreLio.Services.Contracts;

public interface ITenantConfigStoresSettingsService
{
    Task<IEnumerable<TenantConfigStoreSetting>> ListTenantConfigStoreSettingsAsync(Guid tenantId, bool withValue);
    Task UpdateTenantConfigStoreSettingAsync(Guid tenantId, Guid configStoreId, TenantConfigStoreSettingInput setting);
}
