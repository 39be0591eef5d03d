/*
 * Holds the canonical format names and the rules the exporter applies before producing a download.
 * These cover how user-supplied names and aliases map to canonical formats, which download types
 * each format may carry, and which formats need a keystore password. They also give the content
 * type, extension and display name for each format. Download types are trimmed and lower-cased
 * inside each check, while format arguments are expected to be normalized already.
 */
namespace AlreLio.Shared.Certificate;

/// <summary>
/// Decides which download formats are available for which certificate material.
/// </summary>
public static class CertificateDownloadFormatRules
{
    public const string Pem = "pem";
    public const string Pkcs12 = "pkcs12";
    public const string Der = "der";
    public const string Pkcs7 = "pkcs7";
    public const string Jks = "jks";
    public const string Pkcs8 = "pkcs8";

    public static bool TypeIncludesPrivateKey(string downloadType)
    {
        string type = downloadType.Trim().ToLowerInvariant();

        // The bundle types count as carrying a key because their output starts with the private
        // key.
        return type is "privkey" or "key" or "concat" or "pem-bundle";
    }

    public static bool FormatRequiresKeystorePassword(string format)
    {
        return format is Pkcs12 or Jks;
    }

    public static bool IsFormatAllowedForType(string format, string downloadType)
    {
        string type = downloadType.Trim().ToLowerInvariant();

        // Unknown format names return false. Example: der with chain is refused, and pkcs7 with
        // privkey is refused.
        return format switch
        {
            Pem => type is "fullchain" or "cert" or "chain" or "privkey" or "key" or "concat" or "pem-bundle",
            Pkcs12 => TypeIncludesPrivateKey(type),
            Der => type is "cert" or "privkey" or "key",
            Pkcs7 => type is "fullchain" or "cert" or "chain",
            Jks => TypeIncludesPrivateKey(type),
            Pkcs8 => type is "privkey" or "key" or "concat" or "pem-bundle",
            _ => false
        };
    }

    public static string NormalizeFormat(string? format)
    {
        // Null and blank input become pem, and aliases collapse to canonical names; for example, "
        // PFX " becomes pkcs12. Anything else throws.
        return (format ?? Pem).Trim().ToLowerInvariant() switch
        {
            Pem or "" => Pem,
            "p12" or "pfx" or Pkcs12 => Pkcs12,
            Der => Der,
            "p7b" or Pkcs7 => Pkcs7,
            Jks => Jks,
            Pkcs8 or "p8" => Pkcs8,
            _ => throw new ArgumentException("format must be pem, pkcs12, der, pkcs7, jks, or pkcs8.", nameof(format))
        };
    }

    public static (string ContentType, string Extension) ContentTypeAndExtension(string format)
    {
        // Any unrecognized format falls through to the PEM content type and extension.
        return format switch
        {
            Der => ("application/octet-stream", ".der"),
            Pkcs12 => ("application/x-pkcs12", ".p12"),
            Pkcs7 => ("application/x-pkcs7-certificates", ".p7b"),
            Jks => ("application/x-java-keystore", ".jks"),
            Pkcs8 => ("application/octet-stream", ".p8"),
            _ => ("application/x-pem-file", ".pem")
        };
    }

    public static string FormatNotAllowedMessage(string format, string downloadType)
    {
        return "The " + FormatDisplayName(format) + " format is not available for this certificate type.";
    }

    private static string FormatDisplayName(string format)
    {
        return format switch
        {
            Pkcs12 => "PKCS#12",
            Pkcs7 => "PKCS#7",
            Pkcs8 => "PKCS#8",
            Jks => "JKS",
            Der => "DER",
            _ => "PEM"
        };
    }
}
