/*
 * Carries the network inventory an agent reports for its host: addresses, resolvers, routes and
 * per-interface address lists, stamped with a collection time. Only that time and each interface
 * name are required, so a partial snapshot still deserializes.
 */
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Api.Atlas;

/// <summary>
/// Structured host inventory submitted by Atlas agents (MAC snapshot telemetry).
/// </summary>
public sealed class AtlasNetworkInventoryRequest
{
    /// <summary>
    /// Required, so System.Text.Json rejects a body that omits collected_at_utc.
    /// </summary>
    [JsonPropertyName("collected_at_utc")]
    public required DateTime CollectedAtUtc { get; init; }

    [JsonPropertyName("primary_interface_ipv4")]
    public string? PrimaryInterfaceIpv4 { get; init; }

    [JsonPropertyName("public_egress_ipv4")]
    public string? PublicEgressIpv4 { get; init; }

    [JsonPropertyName("primary_public_ipv4")]
    public string? PrimaryPublicIpv4 { get; init; }

    [JsonPropertyName("gateway_ipv4")]
    public string? GatewayIpv4 { get; init; }

    [JsonPropertyName("dns_resolvers")]
    public IReadOnlyList<string>? DnsResolvers { get; init; }

    [JsonPropertyName("route_prefixes")]
    public IReadOnlyList<string>? RoutePrefixes { get; init; }

    /// <summary>
    /// Neither this property nor the members of AtlasInterfaceSnapshot carry a JsonPropertyName, so
    /// their keys follow the serializer's naming settings rather than the explicit snake_case keys.
    /// </summary>
    public IReadOnlyList<AtlasInterfaceSnapshot>? Interfaces { get; init; }
}

public sealed class AtlasInterfaceSnapshot
{
    public required string Name { get; init; }

    public IReadOnlyList<string>? Addresses { get; init; }
}
