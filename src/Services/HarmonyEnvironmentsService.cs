/*
 * Fetches the list of Harmony environments from the "harmonyenvironments" path relative to the
 * HttpClient's base address. If no access token is available, it calls Redirect and returns null;
 * any other exception propagates unchanged.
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
    public class HarmonyEnvironmentsService : IHarmonyEnvironmentsService
    {
        private readonly HttpClient _httpClient;

        private const string apiResourceEndpoint = "harmonyenvironments";

        public HarmonyEnvironmentsService(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        public async Task<IEnumerable<HarmonyEnvironment>> ListHarmonyEnvironmentsAsync()
        {
            try
            {
                // The URL is just the base segment, with no id or query.
                var resourceFetchUrl = $"{HarmonyEnvironmentsService.apiResourceEndpoint}";

                return await _httpClient.GetFromJsonAsync<IEnumerable<HarmonyEnvironment>>(resourceFetchUrl);
            }
            catch (AccessTokenNotAvailableException ex)
            {
                // Starts the sign-in redirect, after which the method returns null.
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
