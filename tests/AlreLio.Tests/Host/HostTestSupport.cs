/*
 * Shared helpers for the host tests. One builds a management client once the host reports it is
 * ready, another reads a successful response as JSON, and a licence checker answers yes for every
 * product.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AlreLio.Api.Licensing;
using AlreLio.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Host;

internal static class HostTestSupport
{
    /// <summary>The management token of the Testing environment.</summary>
    public const string ManagementToken = "123456";

    /// <summary>A client carrying the management token, once the start has marked the host ready.</summary>
    public static async Task<HttpClient> ManagementClientAsync<T>(WebApplicationFactory<T> factory)
        where T : class
    {
        var client = factory.CreateClient();
        // Requests made before readiness get 503, so the client waits here. The 30-second token
        // makes a start that never finishes fail the test instead of hanging it.
        await factory.Services.GetRequiredService<IStartupReadiness>()
            .WaitUntilReadyAsync(new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ManagementToken);
        return client;
    }

    public static async Task<JsonElement> JsonAsync(this HttpResponseMessage response)
    {
        // A failure puts the status code and body in the message, for example "403: ...". A wrong
        // status then shows its reason here, rather than failing later during JSON parsing.
        Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }
}

/// <summary>Licence answer for a test's own host: every product licensed.</summary>
internal sealed class LicensedForTest : IAlreLioLicenseChecker
{
    public Task<bool> IsDNSLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task<bool> IsCertificateLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

    public Task<bool> IsAtlasLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);
}
