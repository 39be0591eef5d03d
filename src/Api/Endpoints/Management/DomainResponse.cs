/*
 * Domain record nesting provider, registration, DNSSEC and registrar details, with DNSName
 * serialized as "dnsName".
 */
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>
/// Registration, Dnssec and RegistrarProvider default to null, so callers may leave them out.
/// </summary>
public sealed record DomainResponse(
    Guid Id,
    [property: JsonPropertyName("dnsName")] string DNSName,
    string Email,
    int CertificateCount,
    DNSProviderResponse[] Providers,
    DomainRegistrationStateResponse? Registration = null,
    DomainDnssecStateResponse? Dnssec = null,
    DomainRegistrarProviderResponse? RegistrarProvider = null);
