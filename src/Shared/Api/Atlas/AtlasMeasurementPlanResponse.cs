/*
 * Describes the measurement plan sent to an agent as a plan hash plus a list of entries. Each
 * entry names one target by test key, protocol, IP version, host and optional port, with an
 * optional section, country code, path round and a polling interval.
 */
using System.Text.Json.Serialization;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Shared.Api.Atlas;

/// <summary>
/// Measurement plan applied by an Atlas agent after a mesh nonce change.
/// </summary>
public sealed class AtlasMeasurementPlanResponse
{
    [JsonPropertyName("plan_hash")]
    public required string PlanHash { get; init; }

    /// <summary>
    /// No JsonPropertyName, so the key for the entry list depends on the serializer's naming
    /// settings.
    /// </summary>
    public required IReadOnlyList<AtlasMeasurementPlanEntry> Entries { get; init; }
}

/// <summary>
/// One atomic measurement target in an agent plan.
/// </summary>
public sealed class AtlasMeasurementPlanEntry
{
    [JsonPropertyName("test_key")]
    public required string TestKey { get; init; }

    [JsonPropertyName("protocol_kind")]
    public required AtlasProtocolKind ProtocolKind { get; init; }

    [JsonPropertyName("ip_version_kind")]
    public required AtlasIpVersionKind IpVersionKind { get; init; }

    [JsonPropertyName("target_host")]
    public required string TargetHost { get; init; }

    [JsonPropertyName("target_port")]
    public int? TargetPort { get; init; }

    [JsonPropertyName("section_kind")]
    public string? SectionKind { get; init; }

    [JsonPropertyName("triangulation_country_code")]
    public string? TriangulationCountryCode { get; init; }

    [JsonPropertyName("path_round_id")]
    public Guid? PathRoundId { get; init; }

    /// <summary>
    /// Defaults to 60: when interval_seconds is absent from the JSON the initializer value stays,
    /// so an entry without it reads as 60.
    /// </summary>
    [JsonPropertyName("interval_seconds")]
    public int IntervalSeconds { get; init; } = 60;
}
