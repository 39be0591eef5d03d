/*
 * Converts AgentIdentityCustodyProfileKind to JSON strictly in both directions. Reading accepts
 * only the exact strings "tpm_backed" and "software_sealed"; any other token or text raises
 * JsonException. Writing raises JsonException for any enum value other than the two known ones.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AgentIdentityCustodyProfileKindJsonConverter : JsonConverter<AgentIdentityCustodyProfileKind>
{
    public override AgentIdentityCustodyProfileKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null is not a String token, so it throws here instead of defaulting as the other
        // catalogue converters do.
        if (reader.TokenType != JsonTokenType.String)
        {
            throw new JsonException("custody profile must be a string.");
        }

        var raw = reader.GetString();
        // There is no trimming or case folding, so "TPM_BACKED" or " tpm_backed" throws.
        return raw switch
        {
            "tpm_backed" => AgentIdentityCustodyProfileKind.TpmBacked,
            "software_sealed" => AgentIdentityCustodyProfileKind.SoftwareSealed,
            _ => throw new JsonException("custody profile must be tpm_backed or software_sealed."),
        };
    }

    public override void Write(Utf8JsonWriter writer, AgentIdentityCustodyProfileKind value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value switch
        {
            AgentIdentityCustodyProfileKind.TpmBacked => "tpm_backed",
            AgentIdentityCustodyProfileKind.SoftwareSealed => "software_sealed",
            _ => throw new JsonException("unknown custody profile."),
        });
    }
}
