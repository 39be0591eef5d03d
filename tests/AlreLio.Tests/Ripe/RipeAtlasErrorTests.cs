/*
 * Tests how the RIPE Atlas clients turn the API's error answers into exceptions, using the
 * RipeAtlasQuotaSpentHost fixture. A rejected key makes the measurement, probe and anchor clients
 * all throw RipeAtlasMeasurementFailedException with the key message. A submission over the quota
 * throws RipeAtlasDailyQuotaExceededException.
 */
using AlreLio.Atlas.Ripe;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Ripe;

public sealed class RipeAtlasErrorTests(RipeAtlasQuotaSpentHost host) : IClassFixture<RipeAtlasQuotaSpentHost>
{
    private static readonly RipeAtlasCredentials WrongKey = new("not-the-account-key");

    /// <summary>Each client reads the API's error answer on its own.</summary>
    [Theory]
    [InlineData("measurement")]
    [InlineData("probes")]
    [InlineData("anchors")]
    public async Task A_rejected_key_surfaces_as_the_operator_message(string client)
    {
        var services = host.Services;
        // Each case builds a deferred call for Assert.ThrowsAsync to run, and the default arm
        // covers "anchors".
        Func<Task> call = client switch
        {
            "measurement" => () => services.GetRequiredService<IRipeAtlasMeasurementClient>()
                .SubmitAsync(new RipeAtlasMeasurementCommand(WrongKey, "193.0.14.129", "wrong key")),
            "probes" => () => services.GetRequiredService<IRipeAtlasProbeCatalogClient>()
                .ListConnectedProbesAsync(WrongKey, new HashSet<string>(), 10),
            _ => () => services.GetRequiredService<IRipeAtlasAnchorClient>().ListActiveAnchorsAsync(WrongKey),
        };

        var error = await Assert.ThrowsAsync<RipeAtlasMeasurementFailedException>(call);

        Assert.StartsWith("RIPE Atlas API key was rejected.", error.Message);
    }

    [Fact]
    public async Task A_spent_daily_quota_surfaces_as_its_own_exception()
    {
        var client = host.Services.GetRequiredService<IRipeAtlasMeasurementClient>();

        // This call uses the valid RipeHost.Key, so the quota is what fails, and the message must
        // equal OperatorMessage exactly.
        var error = await Assert.ThrowsAsync<RipeAtlasDailyQuotaExceededException>(
            () => client.SubmitAsync(new RipeAtlasMeasurementCommand(RipeHost.Key, "193.0.14.129", "over quota", 2)));

        Assert.Equal(RipeAtlasDailyQuotaExceededException.OperatorMessage, error.Message);
    }
}
