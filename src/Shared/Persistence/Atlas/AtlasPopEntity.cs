/*
 * Persisted point-of-presence row with an optional region link. It keeps two separate coordinate
 * pairs: the declared pair as entered, and an estimated pair with a radius, a triangulation status
 * and the time of triangulation.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>Logical Atlas point-of-presence metadata anchored above subnet geometry.</summary>
public sealed class AtlasPopEntity
{
    public Guid Id { get; set; }

    public Guid? IdAtlasRegion { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? City { get; set; }

    public string? CountryCode { get; set; }

    public double? DeclaredLatitude { get; set; }

    public double? DeclaredLongitude { get; set; }

    /// <summary>
    /// New instances start at Unknown. GeoTriangulationStatusKind below has no initializer, so it
    /// starts at its enum's zero value.
    /// </summary>
    public AtlasPopConfidenceKind PopConfidenceKind { get; set; } = AtlasPopConfidenceKind.Unknown;

    public double? EstimatedLatitude { get; set; }

    public double? EstimatedLongitude { get; set; }

    public double? GeoRadiusKm { get; set; }

    public AtlasGeoTriangulationStatusKind GeoTriangulationStatusKind { get; set; }

    public DateTime? GeoTriangulatedAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? DeletedAt { get; set; }
}
