/*
 * Defines the request for adding a geo reference target, plus responses describing stored
 * reference targets and hops found by traceroute, with their location and refinement state. The
 * create request requires a name, hostname, IPv4 address and coordinates; carrier, ASN, place and
 * priority are optional.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Shared.Api.Atlas;

public sealed class CreateAtlasGeoReferenceTargetRequest
{
    public required string Name { get; init; }

    public required string Hostname { get; init; }

    public required string Ipv4 { get; init; }

    public required double Latitude { get; init; }

    public required double Longitude { get; init; }

    public string? City { get; init; }

    public string? CountryCode { get; init; }

    public int? Asn { get; init; }

    public AtlasCarrierKind? CarrierKind { get; init; }

    /// <summary>
    /// Nullable here, while Priority on AtlasGeoReferenceTargetResponse is a plain int that is
    /// always present.
    /// </summary>
    public int? Priority { get; init; }
}

public sealed class AtlasGeoReferenceTargetResponse
{
    public Guid Id { get; init; }

    public required string Name { get; init; }

    public AtlasGeoReferenceSourceKind SourceKind { get; init; }

    public AtlasCarrierKind? CarrierKind { get; init; }

    public string? ExternalId { get; init; }

    public string? Hostname { get; init; }

    public string? Ipv4 { get; init; }

    public string? Ipv6 { get; init; }

    /// <summary>
    /// The coordinates are non-nullable in this response, while the hostname and the addresses are
    /// optional.
    /// </summary>
    public double Latitude { get; init; }

    public double Longitude { get; init; }

    public string? City { get; init; }

    public string? CountryCode { get; init; }

    public int? Asn { get; init; }

    public int Priority { get; init; }

    public bool IsActive { get; init; }
}

public sealed class AtlasTracerouteHopDiscoveryResponse
{
    public Guid Id { get; init; }

    public required string HopIp { get; init; }

    public string? Hostname { get; init; }

    /// <summary>
    /// The location fields are nullable, while RefinementStatusKind and SampleCount always carry a
    /// value.
    /// </summary>
    public string? LocationParseHint { get; init; }

    public string? City { get; init; }

    public string? CountryCode { get; init; }

    public double? Latitude { get; init; }

    public double? Longitude { get; init; }

    public int? Asn { get; init; }

    public AtlasCarrierKind? CarrierKind { get; init; }

    public AtlasHopRefinementStatusKind RefinementStatusKind { get; init; }

    public double? GeoRadiusKm { get; init; }

    public int SampleCount { get; init; }

    /// <summary>
    /// IsPromotedLandmark and UpdatedAtUtc are non-nullable, whereas ResolvedAtUtc may be absent.
    /// </summary>
    public bool IsPromotedLandmark { get; init; }

    public DateTime? ResolvedAtUtc { get; init; }

    public DateTime UpdatedAtUtc { get; init; }
}
