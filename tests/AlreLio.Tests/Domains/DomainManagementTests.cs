/*
 * Tests the domain catalogue over the management API on a LicensedDomainsHost, whose registration
 * and DNSSEC lookups go to the local peers. Background refresh tasks run inline through
 * DrainAsync, which calls a service's execute-next method until it reports nothing left, so what
 * the lookups found is stored before the API or the state query is read. Each test adds domains of
 * its own names, so the shared host's database does not mix their results.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Domains;

public sealed class DomainManagementTests(LicensedDomainsHost host) : IClassFixture<LicensedDomainsHost>
{
    [Fact]
    public async Task A_domain_is_added_listed_updated_and_deleted()
    {
        using var api = host.Api();
        const string url = "/v1/api/management/domain/crud-domain.org";

        await host.AddDomainAsync(api, "crud-domain.org");
        var listed = await api.GetFromJsonAsync<JsonElement>("/v1/api/management/domain");
        Assert.Contains(listed.EnumerateArray(), d => d.GetProperty("dnsName").GetString() == "crud-domain.org");

        // The PUT sends only the email, and the GET after it proves the change was stored.
        var updated = await api.PutAsJsonAsync(url, new { email = "ops@crud-domain.org" });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        Assert.Equal("ops@crud-domain.org", (await host.GetDomainAsync(api, "crud-domain.org")).GetProperty("email").GetString());

        // The delete answers 204, and a GET for the same domain then answers 404.
        Assert.Equal(HttpStatusCode.NoContent, (await api.DeleteAsync(url)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await api.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task Refreshing_a_registration_stores_what_rdap_and_whois_said()
    {
        using var api = host.Api();
        await host.AddDomainAsync(api, "alrelio-loopback.com");

        // The refresh is queued and answered with 202, and its Location header points at the task
        // read below.
        var started = await api.PostAsync("/v1/api/management/domain/alrelio-loopback.com/registration/refresh", null);
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        // The method group binds as the Func, so draining runs every queued registration refresh,
        // the one just requested included.
        await DrainAsync(host.Services.GetRequiredService<IDomainRegistrationRefreshService>().TryExecuteNextPendingRefreshTaskAsync);

        var task = await api.GetFromJsonAsync<JsonElement>(started.Headers.Location);
        Assert.Equal("completed", task.GetProperty("status").GetString());
        var registration = (await host.GetDomainAsync(api, "alrelio-loopback.com")).GetProperty("registration");
        Assert.Equal("Loopback Registrar Inc.", registration.GetProperty("registrarName").GetString());
        Assert.Equal(new DateTime(2027, 3, 1, 0, 0, 0, DateTimeKind.Utc), registration.GetProperty("expiresAtUtc").GetDateTime().ToUniversalTime());
        Assert.Equal("on", registration.GetProperty("transferLockKind").GetString());
        // A null lastCheckError means the lookups succeeded.
        Assert.Equal(JsonValueKind.Null, registration.GetProperty("lastCheckError").ValueKind);
        // The registry's record carries no contacts; they come from the registrar's RDAP record.
        Assert.Equal("registrant@alrelio-loopback.com", Contact(registration, "registrant").GetProperty("email").GetString());
        Assert.Equal("Cai Tan", Contact(registration, "technical").GetProperty("displayName").GetString());
    }

    /// <summary>
    /// Both read as an informational "unsupported" outcome with nothing stored; a known TLD is
    /// checked again at the normal interval, a TLD no source serves is settled.
    /// </summary>
    [Theory]
    [InlineData("nobody-knows-this.com", true)]
    [InlineData("nobody-knows-this.zz", false)]
    public async Task A_domain_no_source_knows_keeps_no_registration(string dnsName, bool checkedAgain)
    {
        using var api = host.Api();
        var domain = await host.AddDomainAsync(api, dnsName);
        // No refresh is requested here, yet the drain leaves a check stored, so adding the domain
        // queued one.
        await DrainAsync(host.Services.GetRequiredService<IDomainRegistrationRefreshService>().TryExecuteNextPendingRefreshTaskAsync);

        // The stored state is read through the query service instead of the API.
        var state = await host.Services.GetRequiredService<IDomainRegistrationStateQuery>().FindByDomainIdAsync(domain.GetProperty("id").GetGuid());
        Assert.NotNull(state?.LastCheckedAtUtc);
        Assert.Null(state.RegistrarName);
        Assert.Null(state.ExpiresAtUtc);
        Assert.Empty(state.Contacts);
        Assert.Null(state.LastCheckError);
        Assert.Equal(["unsupported"], state.StatusKinds);
        // For the known TLD a next check is scheduled; for the TLD no source serves, none is.
        Assert.Equal(checkedAgain, state.NextCheckAtUtc is not null);
    }

    [Theory]
    [InlineData(true, "enabled")]
    [InlineData(false, "disabled")]
    public async Task Refreshing_dnssec_tells_a_signed_zone_from_an_unsigned_one(bool signed, string dnssecKind)
    {
        var zone = signed ? Bind.SignedZone : Bind.UnsignedZone;
        using var api = host.Api();
        await host.AddDomainAsync(api, zone);
        var dnssecRefresh = host.Services.GetRequiredService<IDomainDnssecRefreshService>();
        // Draining first clears anything the add queued, so the drain after the explicit refresh
        // runs the task that request started.
        await DrainAsync(dnssecRefresh.TryExecuteNextPendingRefreshTaskAsync);

        var started = await api.PostAsync($"/v1/api/management/domain/{zone}/dnssec/refresh", null);
        Assert.Equal(HttpStatusCode.Accepted, started.StatusCode);
        await DrainAsync(dnssecRefresh.TryExecuteNextPendingRefreshTaskAsync);

        var dnssec = (await host.GetDomainAsync(api, zone)).GetProperty("dnssec");
        Assert.Equal(dnssecKind, dnssec.GetProperty("dnssecKind").GetString());
        // hasDnskey and hasDs both follow the zone's signing: true only for the signed zone.
        Assert.Equal(signed, dnssec.GetProperty("hasDnskey").GetBoolean());
        Assert.Equal(signed, dnssec.GetProperty("hasDs").GetBoolean());
        Assert.Equal(JsonValueKind.Null, dnssec.GetProperty("lastCheckError").ValueKind);
    }

    /// <summary>
    /// Single fails the test if the role is missing or appears more than once.
    /// </summary>
    internal static JsonElement Contact(JsonElement registration, string role) =>
        registration.GetProperty("contacts").EnumerateArray().Single(c => c.GetProperty("role").GetString() == role);

    /// <summary>Runs the queued tasks of one kind, as its worker would.</summary>
    internal static async Task DrainAsync(Func<CancellationToken, Task<bool>> executeNext)
    {
        // The loop ends only when executeNext returns false; a task that always reports more would
        // keep it running.
        while (await executeNext(CancellationToken.None))
        {
        }
    }
}
