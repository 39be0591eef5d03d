using System.Text.Json.Serialization;

namespace AlreLio.Shared.CaHttp;

/// <summary>DNS-01 (Certbot) webhook callback: the external ACME driver should POST to this URL after writing the TXT (202), then poll GET order status.</summary>
public sealed class CaDNSChallengeCallbackRequest
{
    /// <summary>Must match a configured cluster listen parent, e.g. _acme-challenge.svc.example.com (host / path component).</summary>
    public string ParentDNSName { get; set; } = "";

    public string CallbackUrl { get; set; } = "";

    public string Token { get; set; } = "";
}

public sealed class CreateCertificateOrderRequest
{
    public string CommonName { get; set; } = "";

    public List<string> SubjectAlternativeNames { get; set; } = new();

    public string? Email { get; set; }

    /// <summary>PKCS#10 PEM (SubjectPublicKeyInfo) from the data plane; when set, CA uses this key instead of generating one.</summary>
    public string? CertificateSigningRequest { get; set; }

    /// <summary>When true, ACME orders are created against the provider staging directory (test certificates).</summary>
    public bool Staging { get; set; }

    public CaDNSChallengeCallbackRequest? DNSChallengeCallback { get; set; }
}

public sealed class CertificateOrderResponse
{
    public string OrderId { get; set; } = "";

    /// <summary>
    /// Starts as "pending" until the order's status is set.
    /// </summary>
    public string Status { get; set; } = "pending";

    public string? StatusDescription { get; set; }
}

public sealed class CertificateBundleResponse
{
    public string CertificatePem { get; set; } = "";

    /// <summary>
    /// Holds private key material; the bundle carries both certificate and key.
    /// </summary>
    public string PrivateKeyPem { get; set; } = "";

    public string? ChainPem { get; set; }

    public string? FullChainPem { get; set; }
}

/// <summary>Backend connection hints stored on <c>ca_profiles.config</c> (JSON).</summary>
public sealed class CaProfileBackendConfig
{
    public string? AuthHeaderName { get; set; }

    /// <summary>e.g. Bearer — Vault / billing proxies</summary>
    public string? AuthScheme { get; set; }

    /// <summary>
    /// Null means no timeout was configured on the profile.
    /// </summary>
    public int? TimeoutSeconds { get; set; }

    /// <summary>
    /// Blank input or "{}" skips the parser and gives an all-null config; any parse failure does
    /// the same.
    /// </summary>
    public static CaProfileBackendConfig Parse(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson) || configJson == "{}")
        {
            return new CaProfileBackendConfig();
        }

        try
        {
            return System.Text.Json.JsonSerializer.Deserialize(
                    configJson,
                    CaHttpJsonContext.Default.CaProfileBackendConfig)
                ?? new CaProfileBackendConfig();
        }
        catch
        {
            return new CaProfileBackendConfig();
        }
    }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(CreateCertificateOrderRequest))]
[JsonSerializable(typeof(CertificateOrderResponse))]
[JsonSerializable(typeof(CertificateBundleResponse))]
[JsonSerializable(typeof(CaProfileBackendConfig))]
[JsonSerializable(typeof(CaDNSChallengeCallbackRequest))]
public partial class CaHttpJsonContext : JsonSerializerContext
{
}
