/*
 * Holds one anchor as read from the API: required id, hostname, IPv4 address, country, coordinates
 * and name, with IPv6, city and ASN nullable.
 */
namespace AlreLio.Atlas.Ripe;

public sealed class RipeAtlasAnchorRecord
{
    public required string ExternalId { get; init; }
    public required string Hostname { get; init; }
    public required string Ipv4 { get; init; }
    public string? Ipv6 { get; init; }
    public required string CountryCode { get; init; }
    public string? City { get; init; }
    public required double Latitude { get; init; }
    public required double Longitude { get; init; }
    public int? Asn { get; init; }
    public required string Name { get; init; }
}
