/*
 * Converts CertificateKeyAlgorithmKind values to and from snake_case strings. ToSnakeCase writes
 * the underscored forms, while Parse and ParseStrict accept those forms plus the underscore-free
 * spellings, case-insensitively after trimming. The two parsers differ only on unrecognised
 * non-blank text: Parse falls back to Either and ParseStrict throws.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public static class CertificateKeyAlgorithmFormatting
{
    /// <summary>
    /// Any value outside the five concrete kinds, including Either and undefined numeric values, is
    /// written as "either", which Parse reads back as Either.
    /// </summary>
    public static string ToSnakeCase(CertificateKeyAlgorithmKind value) =>
        value switch
        {
            CertificateKeyAlgorithmKind.RSA2048 => "rsa_2048",
            CertificateKeyAlgorithmKind.RSA4096 => "rsa_4096",
            CertificateKeyAlgorithmKind.ECDSAP256 => "ecdsa_p256",
            CertificateKeyAlgorithmKind.ECDSAP384 => "ecdsa_p384",
            CertificateKeyAlgorithmKind.ECDSAP521 => "ecdsa_p521",
            _ => "either"
        };

    /// <summary>
    /// Stored and API string to enum: unknown or empty maps to <see cref="CertificateKeyAlgorithmKind.Either"/>.
    /// </summary>
    public static CertificateKeyAlgorithmKind Parse(string? value)
    {
        // Null, empty and whitespace-only input all mean no constraint, so both parsers return
        // Either here instead of failing.
        if (string.IsNullOrWhiteSpace(value))
        {
            return CertificateKeyAlgorithmKind.Either;
        }

        // Example: "  RSA2048 " trims and lowercases to "rsa2048" and matches RSA2048, while a
        // misspelling such as "rsa_1024" silently becomes Either.
        return value.Trim().ToLowerInvariant() switch
        {
            "either" => CertificateKeyAlgorithmKind.Either,
            "rsa_2048" or "rsa2048" => CertificateKeyAlgorithmKind.RSA2048,
            "rsa_4096" or "rsa4096" => CertificateKeyAlgorithmKind.RSA4096,
            "ecdsa_p256" or "ecdsap256" => CertificateKeyAlgorithmKind.ECDSAP256,
            "ecdsa_p384" or "ecdsap384" => CertificateKeyAlgorithmKind.ECDSAP384,
            "ecdsa_p521" or "ecdsap521" => CertificateKeyAlgorithmKind.ECDSAP521,
            _ => CertificateKeyAlgorithmKind.Either
        };
    }

    /// <summary>
    /// API binding: validates the trimmed input and returns an enum, or throws <see cref="ArgumentException"/> if unknown.
    /// </summary>
    public static CertificateKeyAlgorithmKind ParseStrict(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return CertificateKeyAlgorithmKind.Either;
        }

        string normalized = value.Trim().ToLowerInvariant();
        // Keep these arms in step with Parse and ToSnakeCase; the exception message quotes the
        // raw, untrimmed input.
        return normalized switch
        {
            "either" => CertificateKeyAlgorithmKind.Either,
            "rsa_2048" or "rsa2048" => CertificateKeyAlgorithmKind.RSA2048,
            "rsa_4096" or "rsa4096" => CertificateKeyAlgorithmKind.RSA4096,
            "ecdsa_p256" or "ecdsap256" => CertificateKeyAlgorithmKind.ECDSAP256,
            "ecdsa_p384" or "ecdsap384" => CertificateKeyAlgorithmKind.ECDSAP384,
            "ecdsa_p521" or "ecdsap521" => CertificateKeyAlgorithmKind.ECDSAP521,
            _ => throw new ArgumentException($"Invalid key algorithm: '{value}'.", nameof(value))
        };
    }
}
