/*
 * Holds one catalogue probe: the id and coordinates must be set at initialisation, while the
 * country, hostname, IPv4 and city may be null.
 */
namespace AlreLio.Atlas.Ripe;

/// <summary>An online RIPE Atlas probe with WGS84 coordinates.</summary>
public sealed class RipeAtlasProbeRecord
{
    public required int ProbeId { get; init; }

    public required double Latitude { get; init; }

    public required double Longitude { get; init; }

    public string? CountryCode { get; init; }

    public string? Hostname { get; init; }

    public string? Ipv4 { get; init; }

    public string? City { get; init; }
}
