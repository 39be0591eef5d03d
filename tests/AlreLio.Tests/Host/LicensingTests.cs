/*
 * Tests the licensing endpoints on the shared host, which has licensing configured but no active
 * licences. Status reports every product as NotLicensed with the server validation detail and no
 * bindings. A bind attempt gets 403 and binds nothing. Routes of an unlicensed product answer 403
 * and name the product.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace AlreLio.Tests.Host;

public sealed class LicensingTests(AlreLioHostFactory factory) : IClassFixture<AlreLioHostFactory>
{
    [Fact]
    public async Task Status_shows_every_product_unlicensed_with_the_server_validation_detail()
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);

        var status = await (await client.GetAsync("/v1/api/management/licensing/status")).JsonAsync();

        Assert.True(status.GetProperty("licensingConfigured").GetBoolean());
        // Every feature flag must be false. Each flag's name is passed as the failure message, so
        // a failure names the feature that was on.
        Assert.All(status.GetProperty("enabledFeatures").EnumerateObject(), f => Assert.False(f.Value.GetBoolean(), f.Name));
        foreach (var product in new[] { "dns", "certificates", "atlas", "password" })
        {
            Assert.Equal("NotLicensed", status.GetProperty("productAlerts").GetProperty(product).GetProperty("kind").GetString());
        }

        var validation = status.GetProperty("serverValidation");
        Assert.False(validation.GetProperty("succeeded").GetBoolean());
        Assert.Equal("No active licenses on this hub.", validation.GetProperty("detail").GetString());
        Assert.Empty(status.GetProperty("bindings").EnumerateArray());
    }

    [Fact]
    public async Task A_bind_attempt_is_refused_and_nothing_is_bound()
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);
        // The envelope is serialized to a string first because the endpoint takes it as the
        // bindEnvelopeJson string property.
        var envelope = JsonSerializer.Serialize(new
        {
            idSubscription = Guid.NewGuid(),
            licenseAttachToken = "attach",
            hubCredential = "credential",
            licenseAssertion = new { productSlug = "alrelio-dns" },
        });

        var response = await client.PostAsJsonAsync("/v1/api/management/licensing/bindings/complete", new { bindEnvelopeJson = envelope });
        // Status is read after the refused bind to show that the refusal left no binding behind.
        var status = await (await client.GetAsync("/v1/api/management/licensing/status")).JsonAsync();

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        Assert.Contains("refused", await response.Content.ReadAsStringAsync());
        Assert.Empty(status.GetProperty("bindings").EnumerateArray());
    }

    [Theory]
    [InlineData("/v1/api/management/domain", "DNS")]
    [InlineData("/v1/api/management/certificate", "Certificate")]
    public async Task A_licensed_route_answers_403_while_its_product_is_unlicensed(string route, string product)
    {
        using var client = await HostTestSupport.ManagementClientAsync(factory);

        var response = await client.GetAsync(route);

        Assert.Equal(HttpStatusCode.Forbidden, response.StatusCode);
        // The expected message includes the product, for example "AlreLio DNS license is not
        // active" for the domain route.
        Assert.Contains($"AlreLio {product} license is not active", await response.Content.ReadAsStringAsync());
    }
}
