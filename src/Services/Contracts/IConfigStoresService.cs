/*
 * Contract for listing config stores and for listing, adding, updating, removing and importing the
 * keys of one store, each call addressed by the store's identifier.
 */
using AlreLio.Models;

namespace AlreLio.Services.Contracts;

public interface IConfigStoresService
{
    Task<IEnumerable<ConfigStore>> ListConfigStoresAsync();
    Task<IEnumerable<ConfigKey>> ListConfigStoreKeysAsync(Guid configStoreId);
    Task AddConfigStoreKeyAsync(Guid configStoreId, ConfigKey key);
    Task RemoveConfigStoreKeyAsync(Guid configStoreId, Guid configStoreKeyId);
    Task UpdateConfigStoreKeyAsync(Guid configStoreId, Guid configKeyId, ConfigKey key);
    Task ImportConfigStoreKeysAsync(Guid configStoreId, ImportConfigStoreKeysSetting setting);
}
