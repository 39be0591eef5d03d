using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace AlreLio.Atlas.Ripe;

/// <summary>
/// Reads the JSON bodies of the RIPE Atlas v2 API: measurement creation and status, latest ping
/// results, probe and anchor records and their pages.
/// </summary>
internal static class RipeAtlasJsonParser
{
    /// <summary>
    /// Status ids after which a measurement produces no more results: stopped, forced to stop, no
    /// suitable probes, failed, denied and canceled.
    /// </summary>
    private static readonly HashSet<int> FinalStatusIds = [4, 5, 6, 7, 8, 9];

    /// <summary>The create call answers {"measurements": [id]}; anything else fails the submission.</summary>
    internal static int ParseCreateMeasurementId(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("measurements", out var ids)
                && ids.ValueKind == JsonValueKind.Array
                && ids.GetArrayLength() > 0
                && ids[0].TryGetInt32(out var msmId)
                && msmId > 0)
            {
                return msmId;
            }
        }
        catch (JsonException)
        {
        }

        throw new RipeAtlasMeasurementFailedException("RIPE Atlas did not return a measurement id.");
    }

    /// <summary>
    /// True once the status is final, or once as many probes took part as were requested (the API
    /// fills participant_count when the measurement ends).
    /// </summary>
    internal static bool IsMeasurementComplete(string statusJson, int requestedProbeCount)
    {
        using var document = JsonDocument.Parse(statusJson);
        var root = document.RootElement;
        if (root.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.Object)
        {
            if (status.TryGetProperty("id", out var statusId)
                && statusId.TryGetInt32(out var id)
                && FinalStatusIds.Contains(id))
            {
                return true;
            }
        }

        return ReadInt(root, "participant_count") is { } participants
            && participants > 0
            && participants >= requestedProbeCount;
    }

    /// <summary>
    /// Enough when at least half of the scheduled probes (else of the requested ones) reported,
    /// and at least one did.
    /// </summary>
    internal static bool HasEnoughOneOffProbeResults(string statusJson, string latestJson)
    {
        var scheduled = ReadProbesScheduled(statusJson);
        if (scheduled <= 0)
        {
            using var document = JsonDocument.Parse(statusJson);
            scheduled = ReadInt(document.RootElement, "probes_requested") ?? 0;
        }

        var reporting = CountDistinctReportingProbes(latestJson);
        return reporting > 0 && reporting >= scheduled / 2;
    }

    internal static int CountDistinctSuccessfulProbes(string latestJson) =>
        ParseLatestPingResults(latestJson)
            .Where(static sample => sample.Success)
            .Select(static sample => sample.ProbeId)
            .Distinct()
            .Count();

    internal static int CountDistinctReportingProbes(string latestJson) =>
        ParseLatestPingResults(latestJson)
            .Select(static sample => sample.ProbeId)
            .Distinct()
            .Count();

    /// <summary>probes_scheduled, else probes_count, else 0.</summary>
    internal static int ReadProbesScheduled(string statusJson)
    {
        using var document = JsonDocument.Parse(statusJson);
        return ReadInt(document.RootElement, "probes_scheduled")
            ?? ReadInt(document.RootElement, "probes_count")
            ?? 0;
    }

    /// <summary>
    /// One sample per ping result. The RTT is the result's minimum, or the lowest reply time in
    /// its packet list; a result without any reply is a failed sample with no RTT. The result's
    /// "from" address is the probe's IPv4.
    /// </summary>
    internal static IReadOnlyList<RipeAtlasProbePingSample> ParseLatestPingResults(string latestJson)
    {
        using var document = JsonDocument.Parse(latestJson);
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        var samples = new List<RipeAtlasProbePingSample>();
        foreach (var result in document.RootElement.EnumerateArray())
        {
            if (result.ValueKind != JsonValueKind.Object || ReadInt(result, "prb_id") is not { } probeId || probeId <= 0)
            {
                continue;
            }

            var rtt = ReadDouble(result, "min") is { } min && min >= 0 ? min : LowestReplyRtt(result);
            samples.Add(new RipeAtlasProbePingSample
            {
                ProbeId = probeId,
                Ipv4 = ReadIpv4(result, "from"),
                RttMs = rtt,
                Success = rtt is not null
            });
        }

        return samples;
    }

    /// <summary>Null when the body is not a probe or the probe has no coordinates.</summary>
    internal static RipeAtlasProbeRecord? ParseProbeDetails(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            return ReadProbe(document.RootElement);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The "results" of one catalogue page; probes without coordinates are skipped.</summary>
    internal static IReadOnlyList<RipeAtlasProbeRecord> ParseProbePage(string json)
    {
        using var document = JsonDocument.Parse(json);
        return ReadResults(document.RootElement)
            .Select(ReadProbe)
            .Where(static probe => probe is not null)
            .Cast<RipeAtlasProbeRecord>()
            .ToList();
    }

    /// <summary>
    /// The "results" of one anchor page. Disabled anchors and anchors without a host name, IPv4,
    /// country or coordinates are skipped.
    /// </summary>
    internal static IReadOnlyList<RipeAtlasAnchorRecord> ParseAnchorPage(string json)
    {
        using var document = JsonDocument.Parse(json);
        var anchors = new List<RipeAtlasAnchorRecord>();
        foreach (var anchor in ReadResults(document.RootElement))
        {
            if (anchor.TryGetProperty("is_disabled", out var disabled) && disabled.ValueKind == JsonValueKind.True)
            {
                continue;
            }

            var id = ReadInt(anchor, "id");
            var hostname = ReadString(anchor, "fqdn");
            var ipv4 = ReadString(anchor, "ip_v4");
            var country = RipeAtlasCountryCodePolicy.Normalize(ReadString(anchor, "country"));
            if (id is null || hostname is null || ipv4 is null || country is null
                || !TryReadPoint(anchor, out var latitude, out var longitude))
            {
                continue;
            }

            anchors.Add(new RipeAtlasAnchorRecord
            {
                ExternalId = id.Value.ToString(CultureInfo.InvariantCulture),
                Hostname = hostname,
                Ipv4 = ipv4,
                Ipv6 = ReadString(anchor, "ip_v6"),
                CountryCode = country,
                City = ReadString(anchor, "city"),
                Latitude = latitude,
                Longitude = longitude,
                Asn = ReadInt(anchor, "as_v4"),
                Name = hostname
            });
        }

        return anchors;
    }

    /// <summary>The page's "next" link, or null on the last page.</summary>
    internal static string? ParseNextPageUrl(string json)
    {
        using var document = JsonDocument.Parse(json);
        return ReadString(document.RootElement, "next");
    }

    private static IEnumerable<JsonElement> ReadResults(JsonElement root) =>
        root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty("results", out var results)
        && results.ValueKind == JsonValueKind.Array
            ? results.EnumerateArray().Where(static item => item.ValueKind == JsonValueKind.Object).ToList()
            : [];

    private static RipeAtlasProbeRecord? ReadProbe(JsonElement probe)
    {
        if (probe.ValueKind != JsonValueKind.Object
            || ReadInt(probe, "id") is not { } probeId
            || !TryReadPoint(probe, out var latitude, out var longitude))
        {
            return null;
        }

        return new RipeAtlasProbeRecord
        {
            ProbeId = probeId,
            Latitude = latitude,
            Longitude = longitude,
            CountryCode = RipeAtlasCountryCodePolicy.Normalize(ReadString(probe, "country_code")),
            Ipv4 = ReadIpv4(probe, "address_v4")
        };
    }

    /// <summary>GeoJSON points list longitude first: {"type": "Point", "coordinates": [lon, lat]}.</summary>
    private static bool TryReadPoint(JsonElement element, out double latitude, out double longitude)
    {
        latitude = 0;
        longitude = 0;
        return element.TryGetProperty("geometry", out var geometry)
            && geometry.ValueKind == JsonValueKind.Object
            && geometry.TryGetProperty("coordinates", out var coordinates)
            && coordinates.ValueKind == JsonValueKind.Array
            && coordinates.GetArrayLength() >= 2
            && coordinates[0].TryGetDouble(out longitude)
            && coordinates[1].TryGetDouble(out latitude);
    }

    private static double? LowestReplyRtt(JsonElement result)
    {
        if (!result.TryGetProperty("result", out var replies) || replies.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        double? lowest = null;
        foreach (var reply in replies.EnumerateArray())
        {
            if (ReadDouble(reply, "rtt") is { } rtt && rtt >= 0 && (lowest is null || rtt < lowest))
            {
                lowest = rtt;
            }
        }

        return lowest;
    }

    private static string? ReadIpv4(JsonElement element, string name) =>
        ReadString(element, name) is { } text
        && IPAddress.TryParse(text, out var address)
        && address.AddressFamily == AddressFamily.InterNetwork
            ? text
            : null;

    private static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : null;

    private static int? ReadInt(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetInt32(out var number)
            ? number
            : null;

    private static double? ReadDouble(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.Number
        && value.TryGetDouble(out var number)
            ? number
            : null;
}
