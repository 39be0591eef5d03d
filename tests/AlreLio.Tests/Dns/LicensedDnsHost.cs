/*
 * Runs the real server with the licence checker replaced, so the DNS licence reads as granted and
 * the DNS jobs behind it run. The helpers drive the management API: Client gives an authenticated
 * client, AddProviderAsync registers a bind provider with the peer's TSIG settings, AddDomainAsync
 * adds a catalogue domain and AttachAsync links the two. ZoneWithProviderAsync chains these in the
 * order zone, provider, domain, attach, so the attach finds both and imports the zone's records.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using AlreLio.Api.Licensing;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Dns;

/// <summary>
/// The real server whose DNS licence answer this test host replaces with a granted one, so the
/// DNS jobs behind the licence check can run.
/// </summary>
public sealed class LicensedDnsHost : AlreLioHostFactory
{
    /// <summary>
    /// Base path of the management API, imported by the tests through using static.
    /// </summary>
    public const string Mgmt = "/v1/api/management";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        base.ConfigureWebHost(builder);
        // Registered after the base configuration, this checker is the one resolved for this host
        // alone, and only its DNS answer is true.
        builder.ConfigureTestServices(s => s.AddSingleton<IAlreLioLicenseChecker, DnsLicenceGranted>());
    }

    public HttpClient Client()
    {
        var client = CreateReadyClient();
        // Every request from this client carries the bearer token that the management API
        // authenticates.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "123456");
        return client;
    }

    public async Task<Guid> AddProviderAsync(HttpClient api)
    {
        // The provider reaches the bind9 peer over TSIG, so its key name, algorithm and secret
        // travel as the credential.
        var response = await api.PostAsJsonAsync($"{Mgmt}/dns-provider", new
        {
            providerType = "bind",
            serverAddress = Bind9Peer.Server,
            credential = Bind9Peer.Secret,
            tsigKeyName = Bind9Peer.KeyName,
            tsigAlgorithm = Bind9Peer.Algorithm,
        });
        // The 201 is asserted before the new provider's id is read from the body.
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        return (await ReadAsync(response))["id"]!.GetValue<Guid>();
    }

    public static async Task AddDomainAsync(HttpClient api, string zone)
    {
        var response = await api.PostAsJsonAsync($"{Mgmt}/domain", new { dnsName = zone, email = "hostmaster@example.org" });
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
    }

    /// <summary>
    /// The PUT body is empty and no status is checked here, so each caller asserts its own result.
    /// </summary>
    public static Task<HttpResponseMessage> AttachAsync(HttpClient api, string zone, Guid providerId) =>
        api.PutAsJsonAsync($"{Mgmt}/domain/{zone}/dns-provider/{providerId}", new { });

    /// <summary>A new bind9 zone in the catalogue with a provider attached (its records imported).</summary>
    public async Task<(string Zone, Guid ProviderId)> ZoneWithProviderAsync(HttpClient api)
    {
        // Each call makes a new zone on the peer, so tests on one shared host never see each
        // other's records or tickets.
        var zone = await Bind9Peer.CreateZoneAsync(Services);
        var providerId = await AddProviderAsync(api);
        await AddDomainAsync(api, zone);
        Assert.Equal(HttpStatusCode.OK, (await AttachAsync(api, zone, providerId)).StatusCode);
        return (zone, providerId);
    }

    /// <summary>
    /// The body is parsed whole, and callers index into it expecting JSON.
    /// </summary>
    public static async Task<JsonNode> ReadAsync(HttpResponseMessage response) =>
        JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

    private sealed class DnsLicenceGranted : IAlreLioLicenseChecker
    {
        public Task<bool> IsDNSLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

        public Task<bool> IsCertificateLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);

        public Task<bool> IsAtlasLicensedAsync(CancellationToken cancellationToken = default) => Task.FromResult(false);
    }
}
