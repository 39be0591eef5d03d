/*
 * Wraps the HTTP calls for config stores and their keys, all built on relative paths under
 * "configstores" that resolve against the injected HttpClient's base address. Every method catches
 * AccessTokenNotAvailableException and calls Redirect on it. The list methods then return null,
 * and the write methods return without error. Any other exception is rethrown unchanged. Write
 * methods throw HttpRequestException through EnsureSuccessStatusCode when the status is not a
 * success code.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using System.Text.Json;
using AlreLio.Models;
using AlreLio.Services.Contracts;
using System.Net.Http.Json;

namespace AlreLio.Services
{
    public class ConfigStoresService : IConfigStoresService
    {
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Base segment for every URL this service builds.
        /// </summary>
        private const string apiResourceEndpoint = "configstores";

        public ConfigStoresService(HttpClient httpClient)
        {
            this._httpClient = httpClient;
        }

        /// <summary>
        /// Returns the deserialized list, or null after a token redirect.
        /// </summary>
        public async Task<IEnumerable<ConfigStore>> ListConfigStoresAsync()
        {
            try
            {
                return await _httpClient.GetFromJsonAsync<IEnumerable<ConfigStore>>(apiResourceEndpoint);
            }
            catch (AccessTokenNotAvailableException ex)
            {
                // Starts the sign-in redirect; control then falls through to return null.
                ex.Redirect();
            }
            catch (Exception)
            {
                throw;
            }

            return null;
        }

        public async Task<IEnumerable<ConfigKey>> ListConfigStoreKeysAsync(Guid configStoreId)
        {
            // For store id G, the URL is "configstores/G/keys".
            var resourceFetchUrl = $"{ConfigStoresService.apiResourceEndpoint}/{configStoreId}/keys";

            try
            {
                return await _httpClient.GetFromJsonAsync<IEnumerable<ConfigKey>>(resourceFetchUrl);
            }
            catch (AccessTokenNotAvailableException ex)
            {
                ex.Redirect();
            }
            catch (Exception)
            {
                throw;
            }

            return null;
        }

        /// <summary>
        /// The null check runs before the try block, so ArgumentNullException reaches the caller
        /// directly.
        /// </summary>
        public async Task AddConfigStoreKeyAsync(Guid configStoreId, ConfigKey key)
        {
            var resourceFetchUrl = $"{ConfigStoresService.apiResourceEndpoint}/{configStoreId}/keys";
            
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            try
            {
                // Overwrites the key's store id with the route value, changing the caller's object
                // so that the posted body matches the URL.
                key.ConfigStoreId = configStoreId;

                var response = await _httpClient.PostAsJsonAsync(resourceFetchUrl, key);

                if (response != null)
                {
                    // Throws on any non-success status, so a returned Task means the server
                    // accepted the key.
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    throw new Exception("Error saving config store key.");
                }
            }
            catch (AccessTokenNotAvailableException ex)
            {
                ex.Redirect();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Posts the whole import setting to "configstores/{id}/keys/import" in one request.
        /// </summary>
        public async Task ImportConfigStoreKeysAsync(Guid configStoreId, ImportConfigStoreKeysSetting setting)
        {
            var resourceFetchUrl = $"{ConfigStoresService.apiResourceEndpoint}/{configStoreId}/keys/import";

            if (setting == null)
            {
                throw new ArgumentNullException(nameof(setting));
            }

            try
            {
                var response = await _httpClient.PostAsJsonAsync(resourceFetchUrl, setting);

                if (response != null)
                {
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    throw new Exception("Error saving config store key.");
                }
            }
            catch (AccessTokenNotAvailableException ex)
            {
                ex.Redirect();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task UpdateConfigStoreKeyAsync(Guid configStoreId, Guid configKeyId, ConfigKey key)
        {
            // Targets a single key, for example "configstores/G/keys/K", and sends the full key
            // with PUT.
            var resourceFetchUrl = $"{ConfigStoresService.apiResourceEndpoint}/{configStoreId}/keys/{configKeyId}";

            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            try
            {
                var response = await _httpClient.PutAsJsonAsync(resourceFetchUrl, key);

                if (response != null)
                {
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    throw new Exception("Error updating config store key.");
                }
            }
            catch (AccessTokenNotAvailableException ex)
            {
                ex.Redirect();
            }
            catch (Exception)
            {
                throw;
            }
        }

        public Task RemoveConfigStoreKeyAsync(Guid configStoreId, Guid configStoreKeyId)
        {
            throw new NotImplementedException();
        }
    }
}
