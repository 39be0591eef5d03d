namespace AlreLio.Atlas.Services;

/// <summary>
/// Platform-specific rules for what may be used as an unknown-geo triangulation target.
/// Platform-agnostic pipelines call this interface instead of naming concrete targets.
/// </summary>
public interface IAtlasGeoTriangulationTargetPolicy
{
    /// <summary>
    /// Names the kind of target this policy covers.
    /// </summary>
    string TargetKind { get; }

    /// <summary>
    /// True when the hostname, IPv4 address or ASN rules the endpoint out as a landmark; each value
    /// may be null.
    /// </summary>
    bool IsForbiddenLandmark(string? hostname, string? ipv4, int? asn);

    /// <summary>
    /// True when the IP may be used as a triangulation landmark (not private/reserved space).
    /// </summary>
    bool IsPublicRoutableIpv4(string ipv4);
}
