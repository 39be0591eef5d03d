/*
 * Handles the registrar provider type for JSON and for plain form values. JSON reading is strict
 * and needs an exact lowercase string, while Parse trims and lowercases first. Writing throws for
 * any value that has no token.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

/// <summary>JSON string ↔ <see cref="RegistrarProviderType"/> (lowercase ASCII tokens).</summary>
public sealed class RegistrarProviderTypeJsonConverter : JsonConverter<RegistrarProviderType>
{
    public override RegistrarProviderType Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A JSON null or a number is rejected here with JsonException before GetString runs.
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException("providerType must be a string.");

        var raw = reader.GetString();
        // There is no trimming or case folding here, so "OpenSRS" or " opensrs" fail in JSON,
        // although Parse accepts them.
        return raw switch
        {
            "opensrs" => RegistrarProviderType.OpenSrs,
            _ => throw new JsonException("providerType must be one of: opensrs."),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        RegistrarProviderType value,
        JsonSerializerOptions options)
        => writer.WriteStringValue(ToJsonValue(value));

    /// <summary>
    /// Undefined enum values, such as a cast integer, throw ArgumentOutOfRangeException.
    /// </summary>
    public static string ToJsonValue(RegistrarProviderType value)
        => value switch
        {
            RegistrarProviderType.OpenSrs => "opensrs",
            _ => throw new ArgumentOutOfRangeException(nameof(value), value, null),
        };

    /// <summary>Parses lowercase ASCII tokens (for non-JSON boundaries such as form posts).</summary>
    public static RegistrarProviderType Parse(string? value)
    {
        // Blank or null input throws ArgumentException, not JsonException, because this path is
        // used outside JSON.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("providerType is required.");
        var raw = value.Trim().ToLowerInvariant();
        return raw switch
        {
            "opensrs" => RegistrarProviderType.OpenSrs,
            _ => throw new ArgumentException("providerType must be one of: opensrs."),
        };
    }
}
