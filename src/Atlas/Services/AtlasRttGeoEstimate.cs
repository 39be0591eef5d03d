/*
 * Carries one estimated location: coordinates, an inferred country code and a radius in kilometres
 * around them.
 */
namespace AlreLio.Atlas.Services;

public sealed class AtlasRttGeoEstimate
{
    public required double Latitude { get; init; }

    public required double Longitude { get; init; }

    public required string InferredCountryCode { get; init; }

    public required double GeoRadiusKm { get; init; }
}
