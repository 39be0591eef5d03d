using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Location prior derived from a carrier or anchor hostname, with the radius it is trusted within.
/// </summary>
public sealed record ParsedCarrierLocation(
    string City,
    string CountryCode,
    double Latitude,
    double Longitude,
    AtlasCarrierKind? CarrierKind,
    int? Asn,
    AtlasHopRefinementStatusKind RefinementStatusKind,
    double GeoRadiusKm);
