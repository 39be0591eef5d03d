/*
 * RegistrarHost adds one OpenSRS registrar provider on first request and hands every caller the
 * same provider id. The tests use it to check the provider's credential-test endpoint, the
 * inventory sync that runs after a provider is added, the registration lookup that merges
 * registrar, RDAP and WHOIS answers, and each TLD's WHOIS parser on its own. The lookup tests call
 * the lookup services from the host's DI container directly instead of going through HTTP. Expiry
 * strings in the test data are parsed as UTC by Utc before they are compared.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AlreLio.DomainRegistration;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Domains;

/// <summary>A licensed host holding one OpenSRS registrar provider, added on first use.</summary>
public sealed class RegistrarHost : LicensedDomainsHost
{
    /// <summary>
    /// Also expected as the registrar name in merged lookups where the registrar's own answer wins.
    /// </summary>
    public const string ProviderName = "Loopback OpenSRS";

    /// <summary>
    /// Holds the task, not the Guid, so repeated callers await one shared creation instead of
    /// adding a second provider.
    /// </summary>
    private Task<Guid>? _provider;

    /// <summary>
    /// ??= starts AddProviderAsync on the first call; every later call returns the same cached task
    /// for the host's lifetime.
    /// </summary>
    public Task<Guid> ProviderAsync() => _provider ??= AddProviderAsync();

    /// <summary>
    /// One body serves both the create call and the credential test. Only apiKey varies, so a
    /// theory can pass a wrong key.
    /// </summary>
    public static object Provider(string apiKey) => new
    {
        providerType = "opensrs",
        name = ProviderName,
        resellerUsername = DomainPeers.OpenSrsUser,
        environmentKind = "test",
        serverAddress = DomainPeers.OpenSrsUrl,
        apiKey,
    };

    /// <summary>
    /// Creates the provider, drains its sync queue so the registrar's domains are stored, and only
    /// then returns the id read from the create response.
    /// </summary>
    private async Task<Guid> AddProviderAsync()
    {
        using var api = Api();
        var response = await api.PostAsJsonAsync("/v1/api/management/registrar-provider", Provider(DomainPeers.OpenSrsKey));
        Assert.Equal(HttpStatusCode.Created, response.StatusCode);
        // The method group is handed to DrainAsync, which runs it until no sync task is pending.
        await DomainManagementTests.DrainAsync(Services.GetRequiredService<IRegistrarProviderDomainsSyncService>().TryExecuteNextPendingSyncTaskAsync);
        return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetGuid();
    }
}

public sealed class RegistrationLookupTests(RegistrarHost host) : IClassFixture<RegistrarHost>
{
    [Theory]
    [InlineData(DomainPeers.OpenSrsKey, HttpStatusCode.OK)]
    [InlineData("not-the-reseller-key", HttpStatusCode.BadRequest)]
    public async Task Testing_a_registrar_provider_checks_its_credentials(string apiKey, HttpStatusCode expected)
    {
        using var api = host.Api();

        var response = await api.PostAsJsonAsync("/v1/api/management/registrar-provider/test", RegistrarHost.Provider(apiKey));

        Assert.Equal(expected, response.StatusCode);
    }

    [Fact]
    public async Task Testing_a_registrar_provider_with_a_name_the_account_does_not_hold_is_refused()
    {
        using var api = host.Api();

        // testDnsName names a domain the account does not hold, so the test is refused with
        // BadRequest even though the credentials are valid.
        var response = await api.PostAsJsonAsync("/v1/api/management/registrar-provider/test", new
        {
            providerType = "opensrs",
            resellerUsername = DomainPeers.OpenSrsUser,
            environmentKind = "test",
            serverAddress = DomainPeers.OpenSrsUrl,
            apiKey = DomainPeers.OpenSrsKey,
            testDnsName = "nobody-knows-this.net",
        });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task Adding_a_registrar_provider_syncs_its_inventory_as_observed_domains()
    {
        // Makes sure the provider exists and its sync has run before the domain list is read.
        var providerId = await host.ProviderAsync();
        using var api = host.Api();

        var domains = await api.GetFromJsonAsync<JsonElement>("/v1/api/management/domain");

        // The stand-in answers two names a page; the name that expired in 2001 lies outside the
        // listed expiry window.
        var observed = domains.EnumerateArray()
            .Where(d => d.GetProperty("registrarProvider") is { ValueKind: JsonValueKind.Object } p && p.GetProperty("id").GetGuid() == providerId)
            .Select(d => d.GetProperty("dnsName").GetString())
            .Order();
        // Only domains linked to this provider's id are counted, sorted by name.
        Assert.Equal(["alrelio-loopback.com", "alrelio-loopback.io", "alrelio-loopback.net", "alrelio-loopback.org"], observed);
    }

    /// <summary>
    /// Per field the registrar's answer wins, then RDAP's, then WHOIS's; a definite transfer lock
    /// wins over an unknown one, and for .it anything but "on" reads as unsupported.
    /// </summary>
    [Theory]
    [InlineData("alrelio-loopback.com", RegistrarHost.ProviderName, "2027-03-01", "on", "registrant", "owner@alrelio-loopback.com")]
    [InlineData("alrelio-loopback.io", RegistrarHost.ProviderName, "2026-08-05", "off", "registrant", "owner@alrelio-loopback.io")]
    [InlineData("rdap-only.net", "Thick Registry Registrar GmbH", "2026-12-31T12:00:00", "off", "technical", "hostmaster@rdap-only.net")]
    [InlineData("alrelio-loopback.it", "Loopback Registrar S.r.l.", "2027-06-30", "unsupported", "administrative", "admin@alrelio-loopback.it")]
    public async Task A_registration_lookup_merges_registrar_rdap_and_whois(
        string dnsName, string registrar, string expires, string transferLock, string role, string email)
    {
        await host.ProviderAsync();
        using var api = host.Api();
        // Adds the domain only if it is missing, since the shared host keeps domains from the sync
        // and from earlier cases.
        if ((await api.GetAsync("/v1/api/management/domain/" + dnsName)).StatusCode == HttpStatusCode.NotFound)
        {
            await host.AddDomainAsync(api, dnsName);
        }

        var domainId = (await host.GetDomainAsync(api, dnsName)).GetProperty("id").GetGuid();
        // Calls the merging lookup directly for the domain's id.
        var result = await host.Services.GetRequiredService<IRegistrarRegistrationLookup>().LookupAsync(domainId);

        Assert.Equal(registrar, result.RegistrarName);
        Assert.Equal(Utc(expires), result.ExpiresAtUtc);
        Assert.Equal(transferLock, result.TransferLockKind);
        // Single requires exactly one contact with the given role.
        Assert.Equal(email, result.Contacts.Single(c => c.Role == role).Email);
    }

    [Theory]
    [InlineData("alrelio-loopback.com", "Loopback Registrar Inc.", "2027-03-01", "on")]
    [InlineData("alrelio-loopback.de", "Loopback Registrar Inc.", "2026-10-01", "unknown")]
    [InlineData("alrelio-loopback.it", "Loopback Registrar S.r.l.", "2027-06-30", "unsupported")]
    [InlineData("alrelio-loopback.io", "Loopback Registrar Inc.", "2026-08-05", "on")]
    public async Task The_whois_parser_of_each_tld_reads_the_registry_answer(string dnsName, string registrar, string expires, string transferLock)
    {
        // Queries only the WHOIS source. Here .io reads "on" and .com reads "Loopback Registrar
        // Inc.", while the merged lookup above expects "off" and the provider name, because the
        // registrar's answer wins there.
        var result = await host.Services.GetRequiredService<IRegistrationLookupSources>().TryWhoisLookupAsync(dnsName);

        Assert.NotNull(result);
        Assert.Equal(registrar, result.RegistrarName);
        Assert.Equal(Utc(expires), result.ExpiresAtUtc);
        Assert.Equal(transferLock, result.TransferLockKind);
    }

    /// <summary>
    /// AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal returns a
    /// Utc-kind value. For example, "2026-12-31T12:00:00" becomes 12:00 UTC.
    /// </summary>
    private static DateTime Utc(string text) =>
        DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
