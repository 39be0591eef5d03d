/*
 * Carries poll progress for an Atlas job task as snake_case JSON. ToJson writes it and
 * TryDeserialize reads it back, both through the AtlasTaskJsonContext type info, so the wire names
 * come from the JsonPropertyName attributes. The counts, optional status and unit label, and
 * free-form counters all travel in one document.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>JSON snake_case for <c>job_task.result_json</c> poll progress.</summary>
public sealed class AtlasTaskProgressPayload
{
    [JsonPropertyName("phase_kind")]
    public string PhaseKind { get; init; } = string.Empty;

    [JsonPropertyName("phase_label")]
    public string PhaseLabel { get; init; } = string.Empty;

    [JsonPropertyName("processed_count")]
    public int ProcessedCount { get; init; }

    /// <summary>
    /// This is nullable, so a payload can report a processed count without giving any total.
    /// </summary>
    [JsonPropertyName("total_count")]
    public int? TotalCount { get; init; }

    [JsonPropertyName("status_kind")]
    public string? StatusKind { get; init; }

    [JsonPropertyName("unit_label")]
    public string? UnitLabel { get; init; }

    /// <summary>
    /// These are named counters keyed by string, and the field is omitted as null when no counters
    /// are set.
    /// </summary>
    [JsonPropertyName("counters")]
    public Dictionary<string, int>? Counters { get; init; }

    public string ToJson() =>
        JsonSerializer.Serialize(this, AtlasTaskJsonContext.Default.AtlasTaskProgressPayload);

    public static AtlasTaskProgressPayload? TryDeserialize(string? json)
    {
        // Null, empty or whitespace input returns null instead of failing. Non-blank malformed
        // JSON still throws from the serializer.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        return JsonSerializer.Deserialize(json, AtlasTaskJsonContext.Default.AtlasTaskProgressPayload);
    }
}
