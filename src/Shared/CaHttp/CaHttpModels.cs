/*
 * Defines the JSON payloads for a certificate-order exchange: a request with names, an optional
 * CSR and an optional DNS-challenge callback, an order status reply, a PEM certificate bundle, and
 * backend settings. The source-generated context covers all five records and writes camelCase
 * keys, so CommonName becomes "commonName".
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.CaHttp;

public sealed record CaDNSChallengeCallbackRequest
{
	public string ParentDNSName { get; set; } = string.Empty;
	public string CallbackUrl { get; set; } = string.Empty;
	public string Token { get; set; } = string.Empty;
}

public sealed record CreateCertificateOrderRequest
{
	public string CommonName { get; set; } = string.Empty;
	/// <summary>
	/// Starts as an empty list rather than null, so callers can add names without a null check.
	/// </summary>
	public List<string> SubjectAlternativeNames { get; set; } = new();
	public string? Email { get; set; }
	public string? CertificateSigningRequest { get; set; }
	public bool Staging { get; set; }
	/// <summary>
	/// Optional, and left null when the request carries no DNS challenge callback.
	/// </summary>
	public CaDNSChallengeCallbackRequest? DNSChallengeCallback { get; set; }
}

public sealed record CertificateOrderResponse
{
	public string OrderId { get; set; } = string.Empty;
	public string Status { get; set; } = string.Empty;
	public string? StatusDescription { get; set; }
}

public sealed record CertificateBundleResponse
{
	public string CertificatePem { get; set; } = string.Empty;
	public string PrivateKeyPem { get; set; } = string.Empty;
	public string? ChainPem { get; set; }
	public string? FullChainPem { get; set; }
}

public sealed record CaProfileBackendConfig
{
	public string? AuthHeaderName { get; set; }
	public string? AuthScheme { get; set; }
	/// <summary>
	/// Nullable, so an absent timeout stays distinguishable from an explicit value such as zero.
	/// </summary>
	public int? TimeoutSeconds { get; set; }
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
