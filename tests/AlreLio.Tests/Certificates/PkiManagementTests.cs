using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace AlreLio.Tests.Certificates;

/// <summary>CA profiles and certificate policies through the management API, behind the licence check.</summary>
public sealed class PkiManagementTests(LicensedHostFactory factory) : IClassFixture<LicensedHostFactory>
{
    private HttpClient Management()
    {
        var client = factory.CreateReadyClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "123456");
        return client;
    }

    private static async Task<JsonElement> CreatedAsync(HttpResponseMessage response)
    {
        Assert.True(response.StatusCode == HttpStatusCode.Created, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task A_CA_profile_with_an_ACME_backend_and_a_policy_naming_it_are_created()
    {
        using var client = Management();
        var profile = await CreatedAsync(await client.PostAsJsonAsync("/v1/api/management/ca-profile/", new { name = "pebble" }));
        var profileId = profile.GetProperty("id").GetGuid();
        await CreatedAsync(await client.PostAsJsonAsync(
            $"/v1/api/management/ca-profile/{profileId}/backends", new { systemCaKind = "lets_encrypt_production", priority = 1 }));

        var policy = await CreatedAsync(await client.PostAsJsonAsync("/v1/api/management/certificate-policy/", new
        {
            name = "web",
            allowedActions = new[] { "issue", "download", "renew" },
            primaryDNSNameExact = "www.pki.test",
            keySource = "client_supplied",
            idCaProfile = profileId,
        }));

        var read = await client.GetFromJsonAsync<JsonElement>($"/v1/api/management/certificate-policy/{policy.GetProperty("id").GetGuid()}");
        Assert.Equal(profileId, read.GetProperty("idCaProfile").GetGuid());
        Assert.Equal("www.pki.test", read.GetProperty("primaryDNSNameExact").GetString());
        Assert.Equal(["download", "issue", "renew"], read.GetProperty("allowedActions").EnumerateArray().Select(a => a.GetString()!.ToLowerInvariant()).Order());
    }
}
