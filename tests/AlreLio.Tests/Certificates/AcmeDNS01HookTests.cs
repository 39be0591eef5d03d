/*
 * The tests post a JSON body of action, domain and validation to the internal hook, with an
 * X-Acme-Dns-Token header when a token is given. They then query bind9 directly over DNS for TXT
 * records at the _acme-challenge name. Tokens come from AcmeDNS01SessionStore.CreateSession, which
 * binds a zone and a name, and each zone is created fresh through ZoneWithProviderAsync.
 */
using System.Net;
using System.Net.Http.Json;
using AlreLio.Persistence;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Requests;
using AlreLio.Tests.Dns;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Certificates;

/// <summary>
/// The internal DNS-01 hook a CA backend calls with its session token: the program's presenter publishes and
/// removes the TXT record on bind9 in the zone the session is bound to.
/// </summary>
public sealed class AcmeDNS01HookTests(LicensedDnsHost host) : IClassFixture<LicensedDnsHost>
{
    private const string Hook = "/v1/api/internal/acme/dns-01";

    /// <summary>
    /// A null token leaves the header out entirely, and the refusal theory uses this to send a call
    /// with no header.
    /// </summary>
    private Task<HttpResponseMessage> CallAsync(string? token, string action, string domain, string validation)
    {
        var client = host.CreateReadyClient();
        if (token != null)
        {
            client.DefaultRequestHeaders.Add("X-Acme-Dns-Token", token);
        }

        return client.PostAsJsonAsync(Hook, new { action, domain, validation });
    }

    /// <summary>
    /// The query goes to the bind9 server with a 5000 ms timeout and returns the text of each TXT
    /// answer. The `!` assumes that a response comes back.
    /// </summary>
    private static async Task<string[]> LookupTxtAsync(string fqdn)
    {
        using var client = new DnsClient(IPAddress.Parse(Bind9Peer.Server), 5000);
        var answer = await client.ResolveAsync(DomainName.Parse(fqdn), RecordType.Txt);
        return answer!.AnswerRecords.OfType<TxtRecord>().Select(t => t.TextData).ToArray();
    }

    [Fact]
    public async Task Present_publishes_the_challenge_in_the_sessions_zone_and_cleanup_removes_it()
    {
        using var api = host.Client();
        var (zone, _) = await host.ZoneWithProviderAsync(api);
        var token = host.Services.GetRequiredService<AcmeDNS01SessionStore>().CreateSession(zone, "www." + zone);

        // The value is sent padded with spaces, and the lookup expects "challenge-value", so the
        // presenter trims the validation before publishing it.
        var presented = await CallAsync(token, "present", "www." + zone, " challenge-value ");
        Assert.Equal(HttpStatusCode.OK, presented.StatusCode);
        Assert.Equal(["challenge-value"], await LookupTxtAsync($"_acme-challenge.www.{zone}"));

        // Cleanup names the same value, and the lookup that follows must find no TXT record left.
        var cleaned = await CallAsync(token, "cleanup", "www." + zone, "challenge-value");
        Assert.Equal(HttpStatusCode.OK, cleaned.StatusCode);
        Assert.Empty(await LookupTxtAsync($"_acme-challenge.www.{zone}"));
    }

    [Fact]
    public async Task A_second_value_for_a_name_whose_first_value_is_still_being_pushed_is_published_beside_it()
    {
        using var api = host.Client();
        var (zone, _) = await host.ZoneWithProviderAsync(api);
        // This session is bound to the apex, because the name passed equals the zone.
        var token = host.Services.GetRequiredService<AcmeDNS01SessionStore>().CreateSession(zone, zone);
        // The apex value of an apex and wildcard order, launched by the presenter and not yet run.
        var changeSets = host.Services.GetRequiredService<IDNSRecordChangeSetService>();
        // The change set is staged and launched under the same "acme-dns-01" name, which leaves a
        // pending apex value in place when the hook is called.
        await changeSets.StageCreateAsync(zone, new CreateDNSRecordRequest("_acme-challenge", "TXT", "apex-value", 120), "acme-dns-01");
        await changeSets.LaunchAsync(zone, "acme-dns-01", null);

        var presented = await CallAsync(token, "present", zone, "wildcard-value");

        Assert.Equal(HttpStatusCode.OK, presented.StatusCode);
        // The answers are sorted, so the check asserts only that both values are published and
        // does not depend on the order bind9 returns them in.
        Assert.Equal(["apex-value", "wildcard-value"], (await LookupTxtAsync($"_acme-challenge.{zone}")).Order());
    }

    [Theory]
    [InlineData(null)]
    [InlineData("0123456789abcdef0123456789abcdef")]
    public async Task A_call_without_a_live_session_token_is_refused(string? token)
    {
        // Both cases get 401: a call with no header, and a token that the session store never
        // created.
        var response = await CallAsync(token, "present", "www.example.test", "value");

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }
}
