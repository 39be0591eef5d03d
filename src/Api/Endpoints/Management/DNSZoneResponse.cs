/*
 * Zone record whose DNSName serializes under the JSON key "dnsName" and nests provider records.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Api.Endpoints.Management;

public sealed record DNSZoneResponse(
    [property: JsonPropertyName("dnsName")] string DNSName,
    string Email,
    DNSProviderResponse[] Providers);
