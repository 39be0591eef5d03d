/*
 * Runs the RIPE Atlas clients against the RipeAtlasHost fixture. It covers a one-off ping that is
 * submitted, polled and stopped; a stop request that times out; and reading the latest samples
 * with and without probe details. It also pages through the probe catalogue and the anchors, and
 * refuses private targets when a command is built.
 */
using AlreLio.Atlas.Ripe;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Tests.Ripe;

public sealed class RipeAtlasTests(RipeAtlasHost host) : IClassFixture<RipeAtlasHost>
{
    [Fact]
    public async Task A_one_off_ping_is_submitted_polled_to_completion_and_stopped()
    {
        var client = host.Services.GetRequiredService<IRipeAtlasMeasurementClient>();
        // The country list mixes spaces and lower case, yet all four probes, 1001 to 1004, still
        // come back.
        var command = new RipeAtlasMeasurementCommand(
            RipeHost.Key, "193.0.14.129", "ping from the tests", 4, RipeAtlasProbeSelectionKind.Countries, "nl, de,fr ,gb");
        RipeAtlasPingMeasurementResult? completed = null;

        // The callback stores the finished result, and RipeHost.ShortPolls is passed as the
        // polling setting for the wait.
        await client.SubmitAndNotifyAsync(command, (result, _) => Task.FromResult(completed = result), RipeHost.ShortPolls);

        Assert.NotNull(completed);
        Assert.Equal([1001, 1002, 1003, 1004], completed.Samples.Select(s => s.ProbeId).Order());
        // Probe 1004 reports lost packets only; the others answered.
        Assert.All(completed.Samples, s => Assert.Equal(s.ProbeId != 1004, s.Success && s.RttMs > 0));
        Assert.Equal("GB", completed.Samples.Single(s => s.ProbeId == 1004).CountryCode);
        // Half the probes had reported, so the client stopped the measurement instead of waiting.
        var measurement = await host.MeasurementAsync(completed.MsmId);
        // The measurement is read back as the fixture records it: four probes scheduled, 3
        // packets, and Stopped.
        Assert.Equal("Stopped", (string?)measurement["status"]!["name"]);
        Assert.Equal(4, (int?)measurement["probes_scheduled"]);
        Assert.Equal(3, (int?)measurement["packets"]);
    }

    [Fact]
    public async Task A_stop_request_that_times_out_still_completes_the_wait_with_the_results()
    {
        // A separate host gives the API HTTP client a 2-second timeout and a handler that delays
        // each DELETE by 10 seconds. Every stop request therefore times out, and the wait must
        // still return all four samples.
        using var slowStops = host.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.AddHttpClient(RipeAtlasHttpClients.Api)
            .ConfigureHttpClient(c => c.Timeout = TimeSpan.FromSeconds(2))
            .AddHttpMessageHandler(() => new SlowStopHandler())));
        var client = slowStops.Services.GetRequiredService<IRipeAtlasMeasurementClient>();
        var command = new RipeAtlasMeasurementCommand(
            RipeHost.Key, "193.0.14.129", "slow stop", 4, RipeAtlasProbeSelectionKind.Countries, "nl,de,fr,gb");
        RipeAtlasPingMeasurementResult? completed = null;

        await client.SubmitAndNotifyAsync(command, (result, _) => Task.FromResult(completed = result), RipeHost.ShortPolls);

        Assert.NotNull(completed);
        Assert.Equal([1001, 1002, 1003, 1004], completed.Samples.Select(s => s.ProbeId).Order());
    }

    /// <summary>Holds every measurement stop past the client's time limit.</summary>
    private sealed class SlowStopHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Method == HttpMethod.Delete)
            {
                // Delay honours the token, so the 2-second client timeout cancels it before the
                // request is passed on.
                await Task.Delay(TimeSpan.FromSeconds(10), cancellationToken);
            }

            return await base.SendAsync(request, cancellationToken);
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task The_latest_samples_are_read_with_or_without_probe_details(bool enrich)
    {
        var client = host.Services.GetRequiredService<IRipeAtlasMeasurementClient>();
        var submission = await client.SubmitAsync(new RipeAtlasMeasurementCommand(
            RipeHost.Key, "193.0.14.129", "latest samples", 2, RipeAtlasProbeSelectionKind.CountryCodes, "NL,US"));

        // With enrichment on, country codes and coordinates are filled in. With it off, they stay
        // null.
        var samples = await client.ListLatestPingSamplesAsync(
            RipeHost.Key, submission.MsmId, new RipeAtlasLatestSamplesOptions { EnrichMissingProbeDetails = enrich });

        Assert.Equal([1001, 1005], samples.Select(s => s.ProbeId).Order());
        Assert.Equal(enrich ? ["NL", "US"] : [null, null], samples.OrderBy(s => s.ProbeId).Select(s => s.CountryCode));
        Assert.Equal(enrich, samples.All(s => s.Latitude is not null));
    }

    [Theory]
    [InlineData("", 100, new[] { 1001, 1002, 1003, 1004, 1005 })]
    [InlineData("DE,US", 100, new[] { 1002, 1005 })]
    [InlineData("", 3, new[] { 1001, 1002, 1003 })]
    public async Task The_probe_catalogue_is_read_page_by_page(string countries, int maxCount, int[] probeIds)
    {
        var catalogue = host.Services.GetRequiredService<IRipeAtlasProbeCatalogClient>();
        // An empty string gives an empty filter, which returns all five probes, and "DE,US" gives
        // two codes.
        var filter = countries.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

        // maxCount caps the result, so 3 returns only 1001 to 1003. The assertion compares
        // sequences, so order counts.
        var probes = await catalogue.ListConnectedProbesAsync(RipeHost.Key, filter, maxCount);

        Assert.Equal(probeIds, probes.Select(p => p.ProbeId));
    }

    [Fact]
    public async Task The_anchors_are_read_page_by_page_without_disabled_ones()
    {
        var anchors = await host.Services.GetRequiredService<IRipeAtlasAnchorClient>().ListActiveAnchorsAsync(RipeHost.Key);

        Assert.Equal(["7001", "7002", "7003"], anchors.Select(a => a.ExternalId));
        // The first anchor is checked field by field: host name, address, country, ASN and
        // coordinates.
        var amsterdam = anchors[0];
        Assert.Equal(("nl-ams-as3333.anchors.atlas.ripe.net", "193.0.14.129", "NL", 3333), (amsterdam.Hostname, amsterdam.Ipv4, amsterdam.CountryCode, amsterdam.Asn));
        Assert.Equal((52.356, 4.955), (amsterdam.Latitude, amsterdam.Longitude));
    }

    [Theory]
    [InlineData("10.1.2.3", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("100.64.0.1", false)]
    [InlineData("100.128.0.1", true)]
    [InlineData("169.254.10.10", false)]
    [InlineData("172.16.0.1", false)]
    [InlineData("172.32.0.1", true)]
    [InlineData("192.168.1.1", false)]
    [InlineData("224.0.0.251", false)]
    [InlineData("0.1.2.3", false)]
    [InlineData("2001:db8::1", false)]
    [InlineData("193.0.14.129", true)]
    public void A_private_target_is_refused(string target, bool allowed)
    {
        var build = () => new RipeAtlasMeasurementCommand(RipeHost.Key, target, "target check");

        if (allowed)
        {
            Assert.Equal(target, build().TargetIpv4);
        }
        else
        {
            Assert.Equal(RipeAtlasPrivateTargetNotAllowedException.OperatorMessage, Assert.Throws<RipeAtlasPrivateTargetNotAllowedException>(build).Message);
        }
    }
}
