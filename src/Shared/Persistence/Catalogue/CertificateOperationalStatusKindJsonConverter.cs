/*
 * Converts CertificateOperationalStatusKind to JSON by delegating to the storage mapping, so JSON
 * and stored strings agree. A JSON null or unknown string reads as Ok without throwing.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class CertificateOperationalStatusKindJsonConverter : JsonConverter<CertificateOperationalStatusKind>
{
    public override CertificateOperationalStatusKind Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type typeToConvert,
        System.Text.Json.JsonSerializerOptions options)
        => CertificateOperationalStatusKindExtensions.FromStorageValue(reader.GetString());

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        CertificateOperationalStatusKind value,
        System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(CertificateOperationalStatusKindExtensions.ToStorageValue(value));
}
