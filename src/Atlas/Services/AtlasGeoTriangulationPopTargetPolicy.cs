using AlreLio.Atlas.Seed;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Agent (POP) triangulation target rules. Automatic-vs-manual trigger policy is handled by
/// <see cref="AtlasGeoTriangulationTaskService"/> independently of this type.
/// </summary>
public sealed class AtlasGeoTriangulationPopTargetPolicy : IAtlasGeoTriangulationTargetPolicy
{
    /// <summary>
    /// The kind label "pop" tells this policy's targets apart from the "traceroute_hop" ones.
    /// </summary>
    public string TargetKind => "pop";

    public bool IsForbiddenLandmark(string hostname, string ipv4, int? asn) =>
        AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(hostname, ipv4, asn);

    /// <summary>
    /// Always false, so no POP target counts as public-routable under this policy, whatever address
    /// is passed.
    /// </summary>
    public bool IsPublicRoutableIpv4(string ipv4) =>
        false;

    /// <summary>
    /// Exposed as a static pass-through so callers can check a POP without holding a policy
    /// instance.
    /// </summary>
    public static bool HasDeclaredCoordinates(AtlasPopEntity pop) =>
        AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop);

    public static bool IsTriangulationRefreshDue(AtlasPopEntity pop, DateTime utcNow) =>
        AtlasPopGeoCoordinates.IsTriangulationRefreshDue(pop, utcNow);
}
