/*
 * Converts CertificateKeyAlgorithmKind to JSON. Reading defaults a null or blank string to Either.
 * Otherwise it accepts trimmed, case-insensitive names in underscored or compact form and throws
 * JsonException, quoting the input, for anything else. Writing always emits the underscored form.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class CertificateKeyAlgorithmKindJsonConverter : JsonConverter<CertificateKeyAlgorithmKind>
{
    public override CertificateKeyAlgorithmKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        // A JSON null token reaches this check too, because GetString returns null for it.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return CertificateKeyAlgorithmKind.Either;
        }

        // Example: " RSA2048 " becomes "rsa2048", which maps to RSA2048. "rsa_3072" throws with
        // the raw text in the message.
        return raw.Trim().ToLowerInvariant() switch
        {
            "either" => CertificateKeyAlgorithmKind.Either,
            "rsa_2048" or "rsa2048" => CertificateKeyAlgorithmKind.RSA2048,
            "rsa_4096" or "rsa4096" => CertificateKeyAlgorithmKind.RSA4096,
            "ecdsa_p256" or "ecdsap256" => CertificateKeyAlgorithmKind.ECDSAP256,
            "ecdsa_p384" or "ecdsap384" => CertificateKeyAlgorithmKind.ECDSAP384,
            "ecdsa_p521" or "ecdsap521" => CertificateKeyAlgorithmKind.ECDSAP521,
            _ => throw new JsonException("Invalid key algorithm: '" + raw + "'."),
        };
    }

    public override void Write(Utf8JsonWriter writer, CertificateKeyAlgorithmKind value, JsonSerializerOptions options)
    {
        // Compact input therefore round-trips in underscored form: "ecdsap256" is written back as
        // "ecdsa_p256". Either, and any value not listed, becomes "either".
        var s = value switch
        {
            CertificateKeyAlgorithmKind.RSA2048 => "rsa_2048",
            CertificateKeyAlgorithmKind.RSA4096 => "rsa_4096",
            CertificateKeyAlgorithmKind.ECDSAP256 => "ecdsa_p256",
            CertificateKeyAlgorithmKind.ECDSAP384 => "ecdsa_p384",
            CertificateKeyAlgorithmKind.ECDSAP521 => "ecdsa_p521",
            _ => "either",
        };
        writer.WriteStringValue(s);
    }
}
