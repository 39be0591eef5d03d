/*
 * Serializes provider outcome states as snake_case strings and parses them case-insensitively
 * after trimming. Blank input defaults to NotPushed, and unknown tokens throw JsonException naming
 * the four accepted values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

/// <summary>JSON string ↔ <see cref="DNSSyncProviderOutcomeState"/> (<c>snake_case</c> tokens).</summary>
public sealed class DNSSyncProviderOutcomeStateJsonConverter : JsonConverter<DNSSyncProviderOutcomeState>
{
    public override DNSSyncProviderOutcomeState Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        // Blank text and JSON null both read as NotPushed.
        if (string.IsNullOrWhiteSpace(raw))
            return DNSSyncProviderOutcomeState.NotPushed;

        var normalized = raw.Trim().ToLowerInvariant();
        // Only not_pushed has a squashed alias; "Pending", "DONE" and " failed " match after
        // lowercasing and trimming.
        return normalized switch
        {
            "not_pushed" or "notpushed" => DNSSyncProviderOutcomeState.NotPushed,
            "pending"                   => DNSSyncProviderOutcomeState.Pending,
            "done"                      => DNSSyncProviderOutcomeState.Done,
            "failed"                    => DNSSyncProviderOutcomeState.Failed,
            _ => throw new JsonException(
                "providerOutcomeState must be not_pushed, pending, done, or failed."),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        DNSSyncProviderOutcomeState value,
        JsonSerializerOptions options)
        => writer.WriteStringValue(value switch
        {
            DNSSyncProviderOutcomeState.Pending => "pending",
            DNSSyncProviderOutcomeState.Done    => "done",
            DNSSyncProviderOutcomeState.Failed  => "failed",
            _                                    => "not_pushed",
        });
}
