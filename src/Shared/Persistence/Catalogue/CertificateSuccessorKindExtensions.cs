/*
 * Maps CertificateSuccessorKind to the strings "renew" and "rekey" and back, and plugs that
 * mapping into System.Text.Json through a converter. Writing turns any unlisted enum value into
 * "renew". Reading accepts only those two words and rejects everything else with a JsonException.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

public static class CertificateSuccessorKindExtensions
{
    public static string ToStorageValue(this CertificateSuccessorKind kind) =>
        kind switch
        {
            CertificateSuccessorKind.Renew => "renew",
            CertificateSuccessorKind.Rekey => "rekey",
            _ => "renew"
        };

    /// <summary>
    /// Trims and lowercases first, so " Rekey " parses as Rekey. Null, empty or any other text
    /// gives null.
    /// </summary>
    public static CertificateSuccessorKind? FromStorageValue(string? value) =>
        value?.Trim().ToLowerInvariant() switch
        {
            "renew" => CertificateSuccessorKind.Renew,
            "rekey" => CertificateSuccessorKind.Rekey,
            _ => null
        };
}

public sealed class CertificateSuccessorKindJsonConverter : JsonConverter<CertificateSuccessorKind>
{
    public override CertificateSuccessorKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // GetString returns null for a JSON null token, which is then rejected below.
        CertificateSuccessorKind? parsed = CertificateSuccessorKindExtensions.FromStorageValue(reader.GetString());
        if (parsed is null)
        {
            throw new JsonException("successorKind must be renew or rekey.");
        }

        return parsed.Value;
    }

    public override void Write(Utf8JsonWriter writer, CertificateSuccessorKind value, JsonSerializerOptions options)
    {
        // An undefined enum value is written as "renew" and reads back as Renew.
        writer.WriteStringValue(value.ToStorageValue());
    }
}
