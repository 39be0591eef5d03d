/*
 * Converts CsrSubjectFields to and from snake_case JSON, leaving out null properties when writing.
 * In both directions a missing input gives null, and Deserialize also returns null for malformed
 * JSON instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Certificate;

/// <summary>Snake_case JSON for <see cref="CsrSubjectFields"/> on certificate orders and telemetry.</summary>
public static class IssuedSubjectSerialization
{
    /// <summary>
    /// Both methods share these options, so property names written by Serialize are the ones
    /// Deserialize expects.
    /// </summary>
    private static readonly JsonSerializerOptions Options =
        new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

    public static string? Serialize(CsrSubjectFields? subject)
    {
        if (subject is null)
        {
            return null;
        }

        return JsonSerializer.Serialize(subject, Options);
    }

    public static CsrSubjectFields? Deserialize(string? json)
    {
        // Empty or whitespace text returns null before the parser is called.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<CsrSubjectFields>(json, Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
