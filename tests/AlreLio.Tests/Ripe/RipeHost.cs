extern alias peers;

using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using AlreLio.Atlas.Ripe;
using peers::LoopbackPeers.RipeAtlasApi;
using Microsoft.AspNetCore.Builder;

namespace AlreLio.Tests.Ripe;

/// <summary>
/// A host whose RIPE Atlas API is a stand-in of its own (Atlas RipeApiBaseUrl points at it),
/// answering from the stand-in's data file with the given settings changed.
/// </summary>
public abstract class RipeHost : AlreLioHostFactory
{
    public static readonly RipeAtlasCredentials Key = new("loopback-ripe-key");

    /// <summary>Polls at once and often, instead of after the default 15 s.</summary>
    public static readonly RipeAtlasMeasurementPollOptions ShortPolls = new()
    {
        InitialPollInterval = TimeSpan.FromMilliseconds(100),
        MaxPollInterval = TimeSpan.FromMilliseconds(200),
        MaxWait = TimeSpan.FromSeconds(20),
    };

    private readonly WebApplication _ripe;

    protected RipeHost(int dailyResultsLimit)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "RipeAtlasApi", "ripe-atlas.json")))!;
        data["dailyResultsLimit"] = dailyResultsLimit;
        // A measurement runs on until it is stopped, so a stop shows in its status.
        data["secondsUntilStopped"] = 3600;
        var dataFile = Path.Combine(ConfDirectory, "ripe-atlas.json");
        File.WriteAllText(dataFile, data.ToJsonString());
        _ripe = RipeAtlasApiStandIn.StartAsync("http://127.0.0.1:0", dataFile).GetAwaiter().GetResult();
        File.AppendAllText(Path.Combine(ConfDirectory, "alrelio.conf"), $"""

            <Atlas>
                RipeApiBaseUrl {_ripe.Urls.First()}/
            </Atlas>
            """);
    }

    /// <summary>Reads the stand-in directly, as the RIPE Atlas web pages would show a measurement.</summary>
    public async Task<JsonNode> MeasurementAsync(int msmId)
    {
        using var client = new HttpClient { BaseAddress = new Uri(_ripe.Urls.First()) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Key", Key.ApiKey);
        return JsonNode.Parse(await client.GetStringAsync($"/api/v2/measurements/{msmId}/"))!;
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await _ripe.DisposeAsync();
    }
}

public sealed class RipeAtlasHost() : RipeHost(dailyResultsLimit: 400);

/// <summary>An account whose daily result quota is spent.</summary>
public sealed class RipeAtlasQuotaSpentHost() : RipeHost(dailyResultsLimit: 0);
