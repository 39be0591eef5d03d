/*
 * Holds the body of a traceroute hop RIPE geolocation task, with the source agent, target address,
 * result circle and measurement ids, serialized through AtlasTaskJsonContext. WithResult and
 * WithRecovery never change the current instance. Each builds a new one that copies all twelve
 * properties, so a newly added property has to be copied in both methods or it is lost.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>
/// JSON body for <see cref="AlreLio.Shared.Persistence.AtlasTaskKinds.TracerouteHopRipeGeo"/>.
/// Agent runs one traceroute <c>GeoTriangulate</c>; server applies successive refinement.
/// </summary>
public sealed class AtlasTracerouteHopRipeGeoTaskPayload
{
    public string TargetIpv4 { get; set; } = string.Empty;

    public Guid? IdAtlasTracerouteHopGeo { get; set; }

    public Guid IdSourceAgent { get; set; }

    public Guid? IdTargetAgent { get; set; }

    public double? ResultLatitude { get; set; }

    public double? ResultLongitude { get; set; }

    public double? ResultRadiusKm { get; set; }

    public Guid? IdAtlasRipeMeasurement { get; set; }

    public int? DiscoveryMsmId { get; set; }

    public int? RefinementMsmId { get; set; }

    public int? Refinement2MsmId { get; set; }

    public int? Refinement3MsmId { get; set; }

    public string ToJson() =>
        JsonSerializer.Serialize(this, AtlasTaskJsonContext.Default.AtlasTracerouteHopRipeGeoTaskPayload);

    /// <summary>
    /// A JSON null literal deserializes to null, which is turned into InvalidOperationException
    /// here. Blank or malformed text throws from the serializer itself.
    /// </summary>
    public static AtlasTracerouteHopRipeGeoTaskPayload Deserialize(string json) =>
        JsonSerializer.Deserialize(json, AtlasTaskJsonContext.Default.AtlasTracerouteHopRipeGeoTaskPayload)
        ?? throw new InvalidOperationException("Invalid atlas traceroute hop RIPE geo task payload.");

    /// <summary>
    /// Replaces only the latitude, longitude and radius. Every id and measurement id is carried
    /// over as it is.
    /// </summary>
    public AtlasTracerouteHopRipeGeoTaskPayload WithResult(double latitude, double longitude, double radiusKm) =>
        new()
        {
            TargetIpv4 = TargetIpv4,
            IdAtlasTracerouteHopGeo = IdAtlasTracerouteHopGeo,
            IdSourceAgent = IdSourceAgent,
            IdTargetAgent = IdTargetAgent,
            ResultLatitude = latitude,
            ResultLongitude = longitude,
            ResultRadiusKm = radiusKm,
            IdAtlasRipeMeasurement = IdAtlasRipeMeasurement,
            DiscoveryMsmId = DiscoveryMsmId,
            RefinementMsmId = RefinementMsmId,
            Refinement2MsmId = Refinement2MsmId,
            Refinement3MsmId = Refinement3MsmId
        };

    /// <summary>
    /// The measurement id is always replaced, but each msm id argument left null keeps the current
    /// value. For example, with RefinementMsmId 42 and refinementMsmId null, the copy still holds
    /// 42, so this method cannot clear an id.
    /// </summary>
    public AtlasTracerouteHopRipeGeoTaskPayload WithRecovery(
        Guid idAtlasRipeMeasurement,
        int? discoveryMsmId = null,
        int? refinementMsmId = null,
        int? refinement2MsmId = null,
        int? refinement3MsmId = null) =>
        new()
        {
            TargetIpv4 = TargetIpv4,
            IdAtlasTracerouteHopGeo = IdAtlasTracerouteHopGeo,
            IdSourceAgent = IdSourceAgent,
            IdTargetAgent = IdTargetAgent,
            ResultLatitude = ResultLatitude,
            ResultLongitude = ResultLongitude,
            ResultRadiusKm = ResultRadiusKm,
            IdAtlasRipeMeasurement = idAtlasRipeMeasurement,
            DiscoveryMsmId = discoveryMsmId ?? DiscoveryMsmId,
            RefinementMsmId = refinementMsmId ?? RefinementMsmId,
            Refinement2MsmId = refinement2MsmId ?? Refinement2MsmId,
            Refinement3MsmId = refinement3MsmId ?? Refinement3MsmId
        };
}
