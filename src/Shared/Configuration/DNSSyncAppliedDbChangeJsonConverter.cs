/*
 * Reads and writes the applied database change enum as snake_case strings. Input may use squashed
 * aliases and any letter case, and unknown non-blank tokens throw JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

/// <summary>JSON string ↔ <see cref="DNSSyncAppliedDbChange"/> (<c>snake_case</c> tokens).</summary>
public sealed class DNSSyncAppliedDbChangeJsonConverter : JsonConverter<DNSSyncAppliedDbChange>
{
    public override DNSSyncAppliedDbChange Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        // Blank or JSON null text reads as None, the same value that Write emits as "none".
        if (string.IsNullOrWhiteSpace(raw))
            return DNSSyncAppliedDbChange.None;

        var normalized = raw.Trim().ToLowerInvariant();
        // After trimming and lowercasing, "RecordSoftDeleted" becomes "recordsoftdeleted" and maps
        // to RecordSoftDeleted.
        return normalized switch
        {
            "none"                               => DNSSyncAppliedDbChange.None,
            "record_added" or "recordadded"       => DNSSyncAppliedDbChange.RecordAdded,
            "record_soft_deleted" or "recordsoftdeleted" => DNSSyncAppliedDbChange.RecordSoftDeleted,
            "record_updated" or "recordupdated"   => DNSSyncAppliedDbChange.RecordUpdated,
            _ => throw new JsonException(
                "appliedDbChange must be none, record_added, record_soft_deleted, or record_updated."),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        DNSSyncAppliedDbChange value,
        JsonSerializerOptions options)
        => writer.WriteStringValue(value switch
        {
            DNSSyncAppliedDbChange.RecordAdded       => "record_added",
            DNSSyncAppliedDbChange.RecordSoftDeleted => "record_soft_deleted",
            DNSSyncAppliedDbChange.RecordUpdated     => "record_updated",
            _                                        => "none",
        });
}
