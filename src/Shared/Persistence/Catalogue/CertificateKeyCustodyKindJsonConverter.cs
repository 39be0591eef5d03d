/*
 * Converts CertificateKeyCustodyKind to JSON. Reading treats a JSON null or a blank string as
 * TpmPreferred. It accepts the five names after trimming and lower-casing, and throws
 * JsonException with AllowedValuesMessage for anything else. Writing maps the five values and also
 * falls back to "tpm_preferred", so reading and writing share the same default.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Serializes <see cref="CertificateKeyCustodyKind"/> as snake_case strings.</summary>
public sealed class CertificateKeyCustodyKindJsonConverter : JsonConverter<CertificateKeyCustodyKind>
{
    /// <summary>
    /// This is a public constant, so the wording of the read error is available outside the
    /// converter.
    /// </summary>
    public const string AllowedValuesMessage =
        "keyCustody must be tpm_required, tpm_preferred, tpm_wrapped_disk, software_sealed, or either.";

    public override CertificateKeyCustodyKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return CertificateKeyCustodyKind.TpmPreferred;
        }

        var raw = reader.GetString();
        if (string.IsNullOrWhiteSpace(raw))
        {
            return CertificateKeyCustodyKind.TpmPreferred;
        }

        // Example: " Tpm_Wrapped_Disk " becomes "tpm_wrapped_disk", which maps to TpmWrappedDisk.
        // Unlike the key-algorithm converter, there are no compact spellings, so "tpmrequired"
        // throws.
        return raw.Trim().ToLowerInvariant() switch
        {
            "tpm_required" => CertificateKeyCustodyKind.TpmRequired,
            "tpm_preferred" => CertificateKeyCustodyKind.TpmPreferred,
            "tpm_wrapped_disk" => CertificateKeyCustodyKind.TpmWrappedDisk,
            "software_sealed" => CertificateKeyCustodyKind.SoftwareSealed,
            "either" => CertificateKeyCustodyKind.Either,
            _ => throw new JsonException(AllowedValuesMessage),
        };
    }

    public override void Write(Utf8JsonWriter writer, CertificateKeyCustodyKind value, JsonSerializerOptions options)
    {
        // An undefined enum value, such as one cast from an out-of-range integer, is written as
        // "tpm_preferred" rather than throwing.
        var s = value switch
        {
            CertificateKeyCustodyKind.TpmRequired => "tpm_required",
            CertificateKeyCustodyKind.TpmPreferred => "tpm_preferred",
            CertificateKeyCustodyKind.TpmWrappedDisk => "tpm_wrapped_disk",
            CertificateKeyCustodyKind.SoftwareSealed => "software_sealed",
            CertificateKeyCustodyKind.Either => "either",
            _ => "tpm_preferred",
        };
        writer.WriteStringValue(s);
    }
}
