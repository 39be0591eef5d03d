// Stands in for the RIPE Atlas REST API v2 (atlas.ripe.net) on loopback, for the calls AlreLio's
// RIPE Atlas client makes: create a one-off ping measurement, read its status and latest results,
// stop it, read one probe, and page through the connected probes and the anchors. The API key,
// probes, anchors, page size cap and daily result limit come from ripe-atlas.json; a
// measurement's probes and ping results are made from the measurement it received.
using System.Text.Json.Nodes;

namespace LoopbackPeers.RipeAtlasApi;

/// <summary>
/// Every request first passes a middleware that compares the Authorization header with "Key " plus
/// the configured key and answers 403 otherwise. Measurements live only in memory inside Api:
/// Create keeps the connected probes that match the selection, charges them against a daily count
/// and stores a Measurement under the next id, while Status, Latest and Stop look it up under the
/// same lock. Status reports Stopped once secondsUntilStopped have passed, even without Stop, and
/// Latest computes ping results from an FNV-1a hash of target and probe id instead of measuring.
/// Probe and anchor lists go through Page, which clamps page_size and builds only next links.
/// </summary>
public static class RipeAtlasApiStandIn
{
    public static async Task<WebApplication> StartAsync(string url, string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!.AsObject();
        var api = new Api(data);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            var header = context.Request.Headers.Authorization.ToString();
            if (header != "Key " + (string)data["apiKey"]!)
            {
                await Error(403, 102, "Authentication credentials were not valid.").ExecuteAsync(context);
                return;
            }

            await next(context);
        });
        app.MapPost("/api/v2/measurements/", (JsonObject body) => api.Create(body));
        app.MapGet("/api/v2/measurements/{id:int}/", (int id) => api.Status(id));
        app.MapGet("/api/v2/measurements/{id:int}/latest/", (int id) => api.Latest(id));
        app.MapDelete("/api/v2/measurements/{id:int}/", (int id) => api.Stop(id));
        app.MapGet("/api/v2/probes/{id:int}/", (int id) =>
            api.Probes.FirstOrDefault(p => (int)p["id"]! == id) is { } probe
                ? Results.Json(ProbeJson(probe))
                : Error(404, 404, "Not found."));
        app.MapGet("/api/v2/probes/", (HttpRequest request) => Page(
            request,
            api.Probes.Where(p => request.Query["status"] != "1" || (bool?)p["connected"] == true).Select(ProbeJson),
            (int?)data["maxPageSize"]));
        app.MapGet("/api/v2/anchors/", (HttpRequest request) =>
            Page(request, api.Anchors.Select(AnchorJson), (int?)data["maxPageSize"]));

        await app.StartAsync().ConfigureAwait(false);
        return app;
    }

    internal static IResult Error(int status, int code, string detail) =>
        Results.Json(
            new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["status"] = status,
                    ["code"] = code,
                    ["detail"] = detail,
                    ["errors"] = new JsonArray(new JsonObject { ["detail"] = detail })
                }
            },
            statusCode: status);

    /// <summary>One page as {count, next, previous, results}; page numbers start at 1.</summary>
    private static IResult Page(HttpRequest request, IEnumerable<JsonObject> items, int? maxPageSize)
    {
        var all = items.ToList();
        var size = Math.Clamp(int.TryParse(request.Query["page_size"], out var s) ? s : 50, 1, maxPageSize ?? 500);
        var page = Math.Max(1, int.TryParse(request.Query["page"], out var p) ? p : 1);
        var query = request.Query.Where(q => q.Key != "page").Select(q => $"{q.Key}={q.Value}");
        string? next = page * size < all.Count
            ? $"{request.Scheme}://{request.Host}{request.Path}?{string.Join('&', query.Append($"page={page + 1}"))}"
            : null;
        return Results.Json(new JsonObject
        {
            ["count"] = all.Count,
            ["next"] = next,
            ["previous"] = null,
            ["results"] = new JsonArray(all.Skip((page - 1) * size).Take(size).Select(i => (JsonNode)i).ToArray())
        });
    }

    private static JsonObject Point(JsonNode item) =>
        new() { ["type"] = "Point", ["coordinates"] = new JsonArray((double)item["lon"]!, (double)item["lat"]!) };

    private static JsonObject ProbeJson(JsonNode probe)
    {
        var connected = (bool?)probe["connected"] == true;
        return new JsonObject
        {
            ["id"] = (int)probe["id"]!,
            ["address_v4"] = (string?)probe["address_v4"],
            ["asn_v4"] = (int?)probe["asn_v4"],
            ["country_code"] = (string?)probe["country_code"],
            ["geometry"] = Point(probe),
            ["status"] = new JsonObject { ["id"] = connected ? 1 : 2, ["name"] = connected ? "Connected" : "Disconnected" }
        };
    }

    private static JsonObject AnchorJson(JsonNode anchor)
    {
        var json = new JsonObject { ["geometry"] = Point(anchor) };
        foreach (var key in new[] { "id", "probe", "fqdn", "ip_v4", "ip_v6", "as_v4", "country", "city", "is_disabled" })
        {
            json[key] = anchor[key]?.DeepClone();
        }

        json["is_disabled"] ??= false;
        return json;
    }

    private sealed class Api(JsonObject data)
    {
        private readonly Lock _sync = new();
        private readonly Dictionary<int, Measurement> _measurements = [];
        private int _nextId = 90000001;
        private int _resultsToday;

        public List<JsonNode> Probes { get; } = data["probes"]!.AsArray().Select(p => p!).ToList();

        public List<JsonNode> Anchors { get; } = data["anchors"]!.AsArray().Select(a => a!).ToList();

        public IResult Create(JsonObject body)
        {
            var definition = body["definitions"]?.AsArray().FirstOrDefault();
            var selection = body["probes"]?.AsArray().FirstOrDefault();
            var target = (string?)definition?["target"];
            if (string.IsNullOrWhiteSpace(target) || selection is null)
            {
                return Error(400, 102, "A target and a probe selection are required.");
            }

            // Only IPv4 ping is accepted here, whereas the Atlas API also creates traceroute, DNS
            // and other measurement types, and IPv6 ones.
            if ((string?)definition!["type"] != "ping" || (int?)definition["af"] != 4)
            {
                return Error(400, 102, "Only IPv4 ping measurements are served here.");
            }

            var value = ((string?)selection["value"] ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var candidates = Probes.Where(p => (bool?)p["connected"] == true).Where(p => (string?)selection["type"] switch
            {
                "country" or "countries" => value.Contains((string?)p["country_code"], StringComparer.OrdinalIgnoreCase),
                "probes" => value.Contains(((int)p["id"]!).ToString()),
                _ => true
            });
            var requested = (int?)selection["requested"] ?? 1;
            var scheduled = candidates.Take(requested).ToList();

            lock (_sync)
            {
                if (_resultsToday + scheduled.Count > ((int?)data["dailyResultsLimit"] ?? int.MaxValue))
                {
                    return Error(400, 104, "This measurement would exceed your maximum daily results limit.");
                }

                _resultsToday += scheduled.Count;
                var id = _nextId++;
                _measurements[id] = new Measurement(
                    id, target.Trim(), (string?)definition["description"], (int?)definition["packets"] ?? 3,
                    requested, scheduled, DateTime.UtcNow);
                return Results.Json(new JsonObject { ["measurements"] = new JsonArray(id) }, statusCode: 201);
            }
        }

        public IResult Status(int id)
        {
            if (Find(id) is not { } m)
            {
                return Error(404, 404, "Not found.");
            }

            var stopped = m.StoppedAtUtc is not null
                || DateTime.UtcNow - m.CreatedAtUtc >= TimeSpan.FromSeconds((double?)data["secondsUntilStopped"] ?? 2);
            var (statusId, statusName) = m.Probes.Count == 0 ? (6, "No suitable probes")
                : stopped ? (4, "Stopped")
                : (2, "Ongoing");
            return Results.Json(new JsonObject
            {
                ["id"] = m.Id,
                ["type"] = "ping",
                ["af"] = 4,
                ["target"] = m.Target,
                ["description"] = m.Description,
                ["packets"] = m.Packets,
                ["is_oneoff"] = true,
                ["probes_requested"] = m.Requested,
                ["probes_scheduled"] = m.Probes.Count,
                // As in the real API, the participant count is known once the measurement ended.
                ["participant_count"] = statusId == 2 ? null : JsonValue.Create(m.Probes.Count),
                ["status"] = new JsonObject { ["id"] = statusId, ["name"] = statusName }
            });
        }

        /// <summary>
        /// One ping result per scheduled probe. Reply times follow from the target and the probe
        /// id, so the same measurement always reads the same; a probe marked "answers": false
        /// reports lost packets only.
        /// </summary>
        public IResult Latest(int id)
        {
            if (Find(id) is not { } m)
            {
                return Error(404, 404, "Not found.");
            }

            var results = new JsonArray();
            foreach (var probe in m.Probes)
            {
                var probeId = (int)probe["id"]!;
                var answers = (bool?)probe["answers"] != false;
                var seed = $"{m.Target}/{probeId}".Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u);
                var rtts = Enumerable.Range(0, m.Packets)
                    .Select(i => Math.Round(3 + seed % 180 + (seed >> 8) % 100 / 100.0 + i * 0.37, 3))
                    .ToList();
                results.Add(new JsonObject
                {
                    ["af"] = 4,
                    ["type"] = "ping",
                    ["msm_id"] = m.Id,
                    ["prb_id"] = probeId,
                    ["from"] = (string?)probe["address_v4"],
                    ["dst_addr"] = m.Target,
                    ["proto"] = "ICMP",
                    ["sent"] = m.Packets,
                    ["rcvd"] = answers ? m.Packets : 0,
                    ["min"] = answers ? rtts.Min() : -1,
                    ["avg"] = answers ? Math.Round(rtts.Average(), 3) : -1,
                    ["max"] = answers ? rtts.Max() : -1,
                    ["result"] = new JsonArray(rtts
                        .Select(rtt => (JsonNode)(answers ? new JsonObject { ["rtt"] = rtt } : new JsonObject { ["x"] = "*" }))
                        .ToArray()),
                    ["timestamp"] = new DateTimeOffset(m.CreatedAtUtc).ToUnixTimeSeconds()
                });
            }

            return Results.Json(results);
        }

        public IResult Stop(int id)
        {
            if (Find(id) is not { } m)
            {
                return Error(404, 404, "Not found.");
            }

            m.StoppedAtUtc ??= DateTime.UtcNow;
            return Results.NoContent();
        }

        private Measurement? Find(int id)
        {
            lock (_sync)
            {
                return _measurements.GetValueOrDefault(id);
            }
        }
    }

    private sealed record Measurement(
        int Id,
        string Target,
        string? Description,
        int Packets,
        int Requested,
        List<JsonNode> Probes,
        DateTime CreatedAtUtc)
    {
        public DateTime? StoppedAtUtc { get; set; }
    }
}
