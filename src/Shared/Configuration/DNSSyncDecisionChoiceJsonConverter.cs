/*
 * Converts sync decision choices between the enum and snake_case JSON strings. On read it
 * tolerates letter case, surrounding spaces and spellings without underscores.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

/// <summary>JSON string ↔ <see cref="DNSSyncDecisionChoice"/> (<c>snake_case</c> tokens).</summary>
public sealed class DNSSyncDecisionChoiceJsonConverter : JsonConverter<DNSSyncDecisionChoice>
{
    public override DNSSyncDecisionChoice Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        // Missing or blank text becomes Skip instead of an error; other unknown tokens throw
        // JsonException.
        if (string.IsNullOrWhiteSpace(raw))
            return DNSSyncDecisionChoice.Skip;

        var normalized = raw.Trim().ToLowerInvariant();
        // For example, "KEEP_PROVIDER" lowercases to "keep_provider" and gives KeepProvider.
        return normalized switch
        {
            "keep_db"     or "keepdb"     => DNSSyncDecisionChoice.KeepDb,
            "keep_provider" or "keepprovider" => DNSSyncDecisionChoice.KeepProvider,
            "skip"                       => DNSSyncDecisionChoice.Skip,
            _ => throw new JsonException(
                "choice must be keep_db, keep_provider, or skip."),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        DNSSyncDecisionChoice value,
        JsonSerializerOptions options)
        => writer.WriteStringValue(value switch
        {
            DNSSyncDecisionChoice.KeepDb      => "keep_db",
            DNSSyncDecisionChoice.KeepProvider => "keep_provider",
            _                                 => "skip",
        });
}
