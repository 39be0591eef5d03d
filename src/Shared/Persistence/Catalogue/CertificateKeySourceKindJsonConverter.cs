/*
 * Converts CertificateKeySourceKind to JSON. Reading turns a JSON null or a blank string into
 * ServerGenerated and accepts trimmed, case-insensitive names in underscored or compact form. Any
 * other text throws JsonException. Writing emits underscored names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class CertificateKeySourceKindJsonConverter : JsonConverter<CertificateKeySourceKind>
{
    public override CertificateKeySourceKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return CertificateKeySourceKind.ServerGenerated;
        }

        var raw = reader.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return CertificateKeySourceKind.ServerGenerated;
        }

        // Example: "ClientSupplied" becomes "clientsupplied", which maps to ClientSupplied.
        // "either" has only one spelling.
        return raw.Trim().ToLowerInvariant() switch
        {
            "server_generated" or "servergenerated" => CertificateKeySourceKind.ServerGenerated,
            "client_supplied" or "clientsupplied" => CertificateKeySourceKind.ClientSupplied,
            "either" => CertificateKeySourceKind.Either,
            _ => throw new JsonException("keySource must be server_generated, client_supplied, or either."),
        };
    }

    public override void Write(Utf8JsonWriter writer, CertificateKeySourceKind value, JsonSerializerOptions options)
    {
        // Either, and any value not listed, is written as "either". Note that this differs from
        // the read default, ServerGenerated.
        var s = value switch
        {
            CertificateKeySourceKind.ServerGenerated => "server_generated",
            CertificateKeySourceKind.ClientSupplied => "client_supplied",
            _ => "either",
        };
        writer.WriteStringValue(s);
    }
}
