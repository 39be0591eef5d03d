/*
 * Converts AgentAccessStatus to and from JSON strings. Reading is lenient: a null, blank or
 * unrecognised string becomes Active. Writing goes through ToJsonValue, which emits only "revoked"
 * or "active".
 */
using System.Text.Json.Serialization;
using System.Text.Json;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AgentAccessStatusJsonConverter : JsonConverter<AgentAccessStatus>
{
    public override AgentAccessStatus Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return AgentAccessStatus.Active;
        }

        // Trimming and lower-casing make " Revoked " match. Any other text, such as "suspended",
        // falls through to Active rather than throwing.
        return raw.Trim().ToLowerInvariant() switch
        {
            "revoked" => AgentAccessStatus.Revoked,
            _ => AgentAccessStatus.Active,
        };
    }

    public override void Write(Utf8JsonWriter writer, AgentAccessStatus value, JsonSerializerOptions options)
        => writer.WriteStringValue(ToJsonValue(value));

    public static string ToJsonValue(AgentAccessStatus value)
        => value == AgentAccessStatus.Revoked ? "revoked" : "active";
}
