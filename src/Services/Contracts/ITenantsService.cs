/*
 * Contract for tenant management: deriving a system name from a tenant name, listing, fetching,
 * adding, cloning and updating tenants, and listing their applications per store.
 */
using AlreLio.Models;

namespace AlreLio.Services.Contracts;

public interface ITenantsService
{
    Task<string> GetTenantSysName(string tenantName);
    Task<IEnumerable<Tenant>> ListTenantsAsync();
    Task<Tenant> GetTenantAsync(Guid tenantId);
    Task AddTenantAsync(Tenant tenant);
    Task CloneTenantAsync(Guid sourceTenantId, CloneTenantInput cloneTenantInput);
    Task UpdateTenantAsync(Guid tenantId, Tenant tenant);
    Task<IEnumerable<TenantApplication>> ListTenantApplicationsAsync(Guid tenantId, Guid configStoreId);
}
