using AlreLio.Api;
using AlreLio.DomainRegistration;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Body for creating a DNS provider.</summary>
/// <param name="ProviderType">BIND or ArvanCloud.</param>
/// <param name="ServerAddress">Server or API address.</param>
/// <param name="Credential">BIND API key or ArvanCloud API token.</param>
/// <param name="TsigAlgorithm">TSIG algorithm enum name from catalogue (e.g. HmacSha256).</param>
/// <param name="TsigKeyName">Optional TSIG key name.</param>
/// <param name="Name">Optional human label.</param>
/// <param name="VerifyWithDNSName">Optional corporate-network BIND DNS/control hostname for TCP 53 and TCP 953 validation. The public management hostname remains ServerAddress.</param>
/// <param name="CapabilityKind">DNS writer capability kind from catalogue.</param>
/// <param name="RndcPort">Optional BIND RNDC port; RNDC v1 accepts 953 only.</param>
public sealed record CreateDNSProviderManagementRequest(
    string ProviderType,
    string ServerAddress,
    string Credential,
    string TsigAlgorithm,
    string? TsigKeyName = null,
    string? Name = null,
    string? VerifyWithDNSName = null,
    string? CapabilityKind = null,
    int? RndcPort = null);
