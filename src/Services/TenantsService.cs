/*
 * Calls the tenant endpoints under "tenants": list, get, add, update, list applications, clone,
 * and suggest a system name. The methods share one HttpClient, and relative paths resolve against
 * its base address. On AccessTokenNotAvailableException each method calls Redirect; methods that
 * return data then give null. Other exceptions are rethrown, and write calls throw from
 * EnsureSuccessStatusCode on a non-success status.
 */
using AlreLio.Models;
using AlreLio.Services.Contracts;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlreLio.Services
{
    public class TenantsService : ITenantsService
    {
        private const string apiResourceEndpoint = "tenants";
        
        private readonly HttpClient _httpClient;

        public TenantsService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        /// <summary>
        /// Returns all tenants from "tenants", or null after a token redirect.
        /// </summary>
        public async Task<IEnumerable<Tenant>> ListTenantsAsync()
        {
            try
            {
                return await _httpClient.GetFromJsonAsync<IEnumerable<Tenant>>(apiResourceEndpoint);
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

        public async Task<Tenant> GetTenantAsync(Guid tenantId)
        {
            try
            {
                // For id T, the URL is "tenants/T".
                var resourceFetchUrl = $"{apiResourceEndpoint}/{tenantId}";

                return await _httpClient.GetFromJsonAsync<Tenant>(resourceFetchUrl);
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
        /// Checked before the try block, so a null tenant throws directly to the caller.
        /// </summary>
        public async Task AddTenantAsync(Tenant tenant)
        {
            if (tenant == null)
            {
                throw new ArgumentNullException(nameof(tenant));
            }

            try
            {
                // POST to the base collection creates the tenant; the body is the whole Tenant
                // object.
                var response = await this._httpClient.PostAsJsonAsync(TenantsService.apiResourceEndpoint, tenant);

                if (response != null)
                {
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    throw new Exception("Error saving tenant.");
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

        public async Task UpdateTenantAsync(Guid tenantId, Tenant tenant)
        {
            // PUT to "tenants/{id}" sends the whole tenant object as the new state.
            var resourceFetchUrl = $"{TenantsService.apiResourceEndpoint}/{tenantId.ToString()}";


            if (tenant == null)
            {
                throw new ArgumentNullException(nameof(tenant));
            }

            try
            {
                var response = await this._httpClient.PutAsJsonAsync(resourceFetchUrl, tenant);

                if (response != null)
                {
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    throw new Exception("Error updating tenant.");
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

        public async Task<IEnumerable<TenantApplication>> ListTenantApplicationsAsync(Guid tenantId, Guid configStoreId)
        {
            // The URL is built from the tenant id alone, as "tenants/T/applications".
            var fetchUrl = $"{TenantsService.apiResourceEndpoint}/{tenantId.ToString()}/applications";

            try
            {
                return await _httpClient.GetFromJsonAsync<IEnumerable<TenantApplication>>(fetchUrl);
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

        public async Task CloneTenantAsync(Guid sourceTenantId, CloneTenantInput cloneTenantInput)
        {
            try
            {
                var serializedInput = JsonSerializer.Serialize(cloneTenantInput);
                // For source S, the request posts to "tenants/copyOf/S".
                var resourceFetchUrl = $"{apiResourceEndpoint}/copyOf/{sourceTenantId.ToString()}";

                // The clone input, which holds the new tenant's fields plus the settings list, is
                // posted as JSON.
                var response = await this._httpClient.PostAsJsonAsync(resourceFetchUrl, cloneTenantInput);

                if (response != null)
                {
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    throw new Exception("Error saving tenant.");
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
        /// Blank input is rejected before any request is made.
        /// </summary>
        public async Task<string> GetTenantSysName(string prospectiveTenantName)
        {
            if (string.IsNullOrWhiteSpace(prospectiveTenantName))
            {
                throw new ArgumentNullException(nameof(prospectiveTenantName));
            }

            try
            {
                // The name is percent-encoded, so "My Tenant" is sent as "My%20Tenant".
                var resourceFetchUrl = $"{apiResourceEndpoint}/name/system-name/suggest?prospectiveTenantName=" + Uri.EscapeDataString(prospectiveTenantName);
                
                var result = await _httpClient.GetFromJsonAsync<ProspectiveTenantSystemNameSuggestion>(resourceFetchUrl);

                // A null body gives null instead of an exception, and the caller receives only the
                // suggestion's SystemName.
                if (result != null)
                {
                    return result.SystemName;
                }
                else
                {
                    return null;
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

            return null;
        }
    }
}
