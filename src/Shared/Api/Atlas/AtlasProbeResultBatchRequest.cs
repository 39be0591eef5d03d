/*
 * Carries probe results: an agent sends a batch of items, each describing one measurement with
 * optional timing, loss, path identifiers and traceroute hops. A separate flat model lists recent
 * probes for the operations view and adds agent names plus source, observer and ingestion labels
 * as text.
 */
using System.Text.Json.Serialization;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Shared.Api.Atlas;

/// <summary>
/// A batch of measurement results from an Atlas agent.
/// </summary>
public sealed class AtlasProbeResultBatchRequest
{
    /// <summary>
    /// Required, so a batch body without a results list fails deserialization; an empty list still
    /// passes.
    /// </summary>
    public required IReadOnlyList<AtlasProbeResultItem> Results { get; init; }
}

/// <summary>
/// Recent Atlas probe for Operations listing.
/// </summary>
public sealed class AtlasProbeResultListItemResponse
{
    /// <summary>
    /// A string here, unlike the DateTime on AtlasProbeResultItem, so whoever builds the row
    /// chooses its text form.
    /// </summary>
    public required string TimestampUtc { get; init; }

    public required string TestKey { get; init; }

    public required AtlasProtocolKind ProtocolKind { get; init; }

    public required AtlasIpVersionKind IpVersionKind { get; init; }

    public required AtlasProbeStatusKind StatusKind { get; init; }

    public string? TargetHost { get; init; }

    public string? TargetIp { get; init; }

    public Guid? TargetAgentId { get; init; }

    public double? RttMs { get; init; }

    public double? LossPercent { get; init; }

    public Guid? SourceAgentId { get; init; }

    public string? SourceAgentName { get; init; }

    public string? TargetAgentName { get; init; }

    /// <summary>
    /// These three labels are required strings rather than enums, so the type does not limit their
    /// values.
    /// </summary>
    public required string ProbeSourceKind { get; init; }

    public required string ObserverLabel { get; init; }

    public required string IngestionKind { get; init; }
}

/// <summary>
/// A single measurement result, including optional traceroute hops.
/// </summary>
public sealed class AtlasProbeResultItem
{
    /// <summary>
    /// The key is timestamp_utc, and the value goes through AtlasUtcDateTimeJsonConverter instead
    /// of the default DateTime handling.
    /// </summary>
    [JsonPropertyName("timestamp_utc")]
    [JsonConverter(typeof(AtlasUtcDateTimeJsonConverter))]
    public required DateTime TimestampUtc { get; init; }

    /// <summary>
    /// Each of the five required members must appear in every item; System.Text.Json rejects an
    /// item that is missing any of them.
    /// </summary>
    [JsonPropertyName("test_key")]
    public required string TestKey { get; init; }

    [JsonPropertyName("protocol_kind")]
    public required AtlasProtocolKind ProtocolKind { get; init; }

    [JsonPropertyName("ip_version_kind")]
    public required AtlasIpVersionKind IpVersionKind { get; init; }

    [JsonPropertyName("status_kind")]
    public required AtlasProbeStatusKind StatusKind { get; init; }

    [JsonPropertyName("target_host")]
    public string? TargetHost { get; init; }

    [JsonPropertyName("target_agent_id")]
    public Guid? TargetAgentId { get; init; }

    [JsonPropertyName("rtt_ms")]
    public double? RttMs { get; init; }

    [JsonPropertyName("loss_percent")]
    public double? LossPercent { get; init; }

    [JsonPropertyName("error_phase_kind")]
    public string? ErrorPhaseKind { get; init; }

    [JsonPropertyName("path_hash")]
    public string? PathHash { get; init; }

    [JsonPropertyName("asn_path")]
    public string? AsnPath { get; init; }

    [JsonPropertyName("trace_id")]
    public Guid? TraceId { get; init; }

    [JsonPropertyName("source_agent_id")]
    public Guid? SourceAgentId { get; init; }

    [JsonPropertyName("path_direction_kind")]
    public AtlasPathDirectionKind? PathDirectionKind { get; init; }

    [JsonPropertyName("path_round_id")]
    public Guid? PathRoundId { get; init; }

    /// <summary>
    /// No JsonPropertyName, so the hops key follows the serializer's naming settings; it stays null
    /// when the JSON omits it.
    /// </summary>
    public IReadOnlyList<AtlasTracerouteHopItem>? Hops { get; init; }
}

/// <summary>
/// One hop in a traceroute result.
/// </summary>
public sealed class AtlasTracerouteHopItem
{
    /// <summary>
    /// A non-nullable int without the required marker, so a hop that lacks hop_index deserializes
    /// as 0.
    /// </summary>
    [JsonPropertyName("hop_index")]
    public int HopIndex { get; init; }

    [JsonPropertyName("hop_ip")]
    public required string HopIp { get; init; }

    [JsonPropertyName("rtt_ms")]
    public double? RttMs { get; init; }

    [JsonPropertyName("loss_percent")]
    public double? LossPercent { get; init; }

    [JsonPropertyName("reverse_hostname")]
    public string? ReverseHostname { get; init; }

    /// <summary>
    /// Like Hops, Asn has no explicit key, unlike the snake_case keys on the other hop members.
    /// </summary>
    public int? Asn { get; init; }
}
