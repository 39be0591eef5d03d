/*
 * Registers the "RipeAtlas.Api" named client that RipeAtlasAnchorClient asks for, with its base
 * address, User-Agent and rate-limit handler. The limiter is a singleton, so every client instance
 * shares one request budget.
 */
using AlreLio.Shared.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Ripe;

public static class RipeAtlasHttpClientRegistration
{
    public static IServiceCollection AddRipeAtlasApiHttpClient(
        this IServiceCollection services,
        string userAgent = "AlreLio-Atlas/1.0")
    {
        services.AddSingleton<RipeAtlasApiRateLimiter>();
        // The HTTP client factory builds and caches handler pipelines itself and expects handlers
        // registered as transient; each handler receives the singleton limiter.
        services.AddTransient<RipeAtlasApiRateLimitHandler>();
        services.AddHttpClient("RipeAtlas.Api", (serviceProvider, client) =>
        {
            // AtlasConfig.RipeApiBaseUrl may point the client elsewhere; the public API is the default.
            client.BaseAddress = new Uri(
                serviceProvider.GetService<AtlasConfig>()?.RipeApiBaseUrl ?? "https://atlas.ripe.net/");
            // TryAddWithoutValidation skips the header's format checks, so the given string is
            // sent as it stands.
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", userAgent);
        })
        .AddHttpMessageHandler<RipeAtlasApiRateLimitHandler>();

        return services;
    }
}
