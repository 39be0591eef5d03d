/*
 * Reads and writes a tenant's config store settings through paths under
 * "tenants/{tenantId}/configstores". After a token redirect, the list call returns null and the
 * update call returns without error. Other errors are rethrown, and a non-success status throws
 * from EnsureSuccessStatusCode.
 */
using AlreLio.Models;
using AlreLio.Services.Contracts;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace AlreLio.Services
{
    public class TenantConfigStoresSettingsService : ITenantConfigStoresSettingsService
    {
        private readonly HttpClient httpClient;

        private const string apiResourceEndpoint = "tenants";

        public TenantConfigStoresSettingsService(HttpClient httpClient)
        {
            this.httpClient = httpClient;
        }

        public async Task<IEnumerable<TenantConfigStoreSetting>> ListTenantConfigStoreSettingsAsync(Guid tenantId, bool withValue)
        {
            // The bool is formatted with its default ToString, so the query reads "withValue=True"
            // or "withValue=False".
            var resourceFetchUrl = $"{apiResourceEndpoint}/{tenantId}/configstores/settings?withValue={withValue}";

            try
            {

                return await this.httpClient.GetFromJsonAsync<IEnumerable<TenantConfigStoreSetting>>(resourceFetchUrl);
            }
            catch (AccessTokenNotAvailableException ex)
            {
                // Starts the sign-in redirect; the method then returns null.
                ex.Redirect();
            }
            catch (Exception)
            {
                throw;
            }

            return null;
        }

        /// <summary>
        /// The URL names one store, for example "tenants/T/configstores/S/settings", and the whole
        /// setting is sent with PUT.
        /// </summary>
        public async Task UpdateTenantConfigStoreSettingAsync(Guid tenantId, Guid configStoreId, TenantConfigStoreSettingInput setting)
        {
            var resourceFetchUrl = $"{apiResourceEndpoint}/{tenantId}/configstores/{configStoreId}/settings";


            // Checked before the try block, so this exception is thrown straight to the caller.
            if (setting == null)
            {
                throw new ArgumentNullException(nameof(setting));
}

            try
            {
                var response = await this.httpClient.PutAsJsonAsync(resourceFetchUrl, setting);

                if (response != null)
                {
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    throw new Exception("Error updating tenant config store setting.");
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
    } 
}
