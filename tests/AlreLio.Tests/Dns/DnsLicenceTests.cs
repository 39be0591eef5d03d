using System.Net;
using System.Net.Http.Headers;

namespace AlreLio.Tests.Dns;

/// <summary>
/// This uses the plain factory with no licence override, so every DNS route must answer 403 even
/// with a bearer token set.
/// </summary>
public sealed class DnsLicenceTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    [Fact]
    public async Task Without_a_DNS_licence_the_DNS_endpoints_answer_403()
    {
        using var client = factory.CreateReadyClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "123456");

        foreach (var route in new[] { "dns/zones", "dns-provider", "domain/example.org/dns-provider", "domain/example.org/sync/diff" })
        {
            var response = await client.GetAsync($"/v1/api/management/{route}");
            Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        }
    }
}
