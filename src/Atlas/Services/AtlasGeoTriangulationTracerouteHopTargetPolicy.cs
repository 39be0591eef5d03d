using AlreLio.Atlas.Seed;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Atlas hop triangulation target rules. These describe what <i>can</i> be measured (does the
/// guard forbid this target, is it public-routable), not <i>when</i> or <i>why</i> — automatic
/// vs. manual trigger lifecycle (classification rules, stabilization, fail-soft retry,
/// registration-trust dismissal) lives in <see cref="AtlasGeoTriangulationTaskService"/> and must
/// not be borrowed from the regional POP policy.
/// </summary>
public sealed class AtlasGeoTriangulationTracerouteHopTargetPolicy : IAtlasGeoTriangulationTargetPolicy
{
    /// <summary>
    /// The kind label "traceroute_hop" tells these targets apart from the "pop" ones.
    /// </summary>
    public string TargetKind => "traceroute_hop";

    /// <summary>
    /// Uses the same forbidden-landmark guard as the POP policy, so both kinds refuse the same
    /// hostname, address and ASN combinations.
    /// </summary>
    public bool IsForbiddenLandmark(string hostname, string ipv4, int? asn) =>
        AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(hostname, ipv4, asn);

    /// <summary>
    /// Unlike the POP policy, this defers to the hop geolocation service's routability check, so
    /// hop targets can pass as public-routable.
    /// </summary>
    public bool IsPublicRoutableIpv4(string ipv4) =>
        AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(ipv4);

    /// <summary>
    /// Hostname-shaped location hints, RIPE/landmark match, or an operator's "mark correct" — work
    /// the scheduler must dismiss proactively instead of guarding triage against
    /// (see <see cref="AtlasGeoTriangulationTaskService.EnqueueOperatorMeasurementAsync"/>).
    /// </summary>
    public static bool IsLandmarkOrHostnameFixed(AtlasTracerouteHopGeoEntity hop) =>
        hop.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded;
}
