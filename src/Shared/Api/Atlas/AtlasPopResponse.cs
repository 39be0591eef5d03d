/*
 * One POP with its optional region link, location text, confidence and triangulation status, and
 * three independently nullable coordinate pairs: declared, estimated and effective.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Shared.Api.Atlas;

public sealed class AtlasPopResponse
{
    public Guid Id { get; init; }

    public Guid? IdAtlasRegion { get; init; }

    public required string Name { get; init; }

    public string? City { get; init; }

    public string? CountryCode { get; init; }

    public AtlasPopConfidenceKind PopConfidenceKind { get; init; }

    public AtlasGeoTriangulationStatusKind GeoTriangulationStatusKind { get; init; }

    public double? DeclaredLatitude { get; init; }

    public double? DeclaredLongitude { get; init; }

    public double? EstimatedLatitude { get; init; }

    public double? EstimatedLongitude { get; init; }

    /// <summary>
    /// This type stores the effective pair on its own and does not derive it from the declared or
    /// estimated values.
    /// </summary>
    public double? EffectiveLatitude { get; init; }

    public double? EffectiveLongitude { get; init; }
}
