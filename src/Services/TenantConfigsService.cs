/*
 * Reads and writes a tenant's configs and config version for one config store, using URLs under
 * "tenants/{tenantId}/configstores/{configStoreId}". Listing builds optional path and query parts
 * from its string arguments. Upserting may compact a JSON value before sending and restores the
 * caller's value after success. A missing access token triggers Redirect, other exceptions are
 * rethrown, and non-success statuses throw.
 */
using AlreLio.Extensions;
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
    public class TenantConfigsService : ITenantConfigsService
    {
        private const string apiResourceEndpoint = "tenants";
        
        private readonly HttpClient _httpClient;

        public TenantConfigsService(HttpClient httpClient)
        {
            this._httpClient = httpClient;
        }

        #region Implemented Contract Methods

        public async Task<IEnumerable<TenantConfig>> ListTenantConfigsAsync(Guid tenantId, Guid configStoreId, string appName, string switches, string filter)
        {
            try
            {
                // Records whether a query string was started, so the next parameter uses "&"
                // instead of "?".
                bool queryParamExists = false;

                // Null, empty or whitespace-only switches add no query part.
                if (!string.IsNullOrWhiteSpace(switches))
                {
                    switches = "?switches=" + switches;
                    queryParamExists = true;
                }
                else
                {
                    switches = string.Empty;
                }

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // With switches "a" and filter "x", the tail is "?switches=a&filter=x"; with
                    // only filter "x", it is "?filter=x".
                    var delimiter = queryParamExists ? "&" : "?";

                    filter = delimiter + "filter=" + filter;
                }
                else
                {
                    filter = string.Empty;
                }

                var resourceFetchUrl = $"{apiResourceEndpoint}/{tenantId}/configstores/{configStoreId}";

                // Without an app name the path ends in "/configs"; with "web" it ends in
                // "/web/configs".
                if (string.IsNullOrWhiteSpace(appName))
                {
                    resourceFetchUrl += $"/configs";
                }
                else
                {
                    resourceFetchUrl += $"/{appName}/configs";
                }

                // The query is appended after the path is complete, so it is always the URL's
                // tail.
                resourceFetchUrl = resourceFetchUrl + switches + filter;
                
                return await _httpClient.GetFromJsonAsync<IEnumerable<TenantConfig>>(resourceFetchUrl);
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
        /// The argument check runs outside the try block, so a null config throws
        /// ArgumentNullException to the caller.
        /// </summary>
        public async Task UpsertTenantConfigAsync(Guid tenantId, Guid configStoreId, TenantConfig tenantConfig)
        {
            if (tenantConfig == null)
            {
                throw new ArgumentNullException(nameof(tenantConfig));
            }

            try
            {
                // Saved so that the caller's object can be given back its own text after the
                // compacted form is sent.
                string originalValue = tenantConfig.Value;

                // Compaction happens only when there is a value and the tags pass ContainsJsonTag;
                // otherwise the value is sent as is.
                if (tenantConfig.Value != null && tenantConfig.Tags.ContainsJsonTag())
                {
                    tenantConfig.Value = tenantConfig.Value.ToCompactJson();
                }
                
                // The route ids are written onto the caller's object so that the body matches the
                // URL.
                tenantConfig.ConfigStoreId = configStoreId;
                tenantConfig.TenantId = tenantId;

                var response = await _httpClient.PutAsJsonAsync($"{apiResourceEndpoint}/{tenantId.ToString()}/configstores/{configStoreId.ToString()}/configs",
                    tenantConfig,
                    new JsonSerializerOptions()
                    {
                        WriteIndented = false
                    }
                );

                if (response != null)
                {
                    response.EnsureSuccessStatusCode();
                    // The original text is restored only after the status check passes.
                    tenantConfig.Value = originalValue;
                }
                else
                {
                    throw new Exception("Error updating tenant config.");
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

        public async Task<TenantConfigVersion> GetTenantConfigVersionAsync(Guid tenantId, Guid configStoreId)
        {
            try
            {
                // Both the get and the upsert for the version use the same ".../configs/version"
                // URL.
                var resourceFetchUrl = $"{apiResourceEndpoint}/{tenantId}/configstores/{configStoreId}/configs/version";

                // Returns the deserialized version, or null after a token redirect.
                return await _httpClient.GetFromJsonAsync<TenantConfigVersion>(resourceFetchUrl);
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

        public async Task UpsertTenantConfigVersionAsync(Guid tenantId, Guid configStoreId, TenantConfigVersion tenantConfigVersion)
        {
            var resourceFetchUrl = $"{apiResourceEndpoint}/{tenantId}/configstores/{configStoreId}/configs/version";

            if (tenantConfigVersion == null)
            {
                throw new ArgumentNullException(nameof(tenantConfigVersion));
            }

            try
            {
                var response = await _httpClient.PutAsJsonAsync(resourceFetchUrl, tenantConfigVersion);

                if (response != null)
                {
                    response.EnsureSuccessStatusCode();
                }
                else
                {
                    throw new Exception("Error updating tenant config version.");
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

        #endregion
    }
}
