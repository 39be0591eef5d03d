/*
 * Holds the reset rules for hop geolocation: only Complete hops count as protected, and a reset
 * drops the position estimate and returns the hop to Pending.
 */
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Atlas.Ripe;

namespace AlreLio.Atlas.Services;

/// <summary>Targeted geo reset for hops — resolved hops are protected from forced reset.</summary>
internal static class AtlasTracerouteHopGeoResetRules
{
    public static bool IsProtectedFromForcedReset(AtlasTracerouteHopGeoEntity hop) =>
        hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete;

    /// <summary>
    /// City, country, hostname, ASN and carrier are kept; only the position, radius, sample count,
    /// resolve time and canonical link are cleared.
    /// </summary>
    public static void ClearRttEstimate(AtlasTracerouteHopGeoEntity hop, DateTime utcNow)
    {
        hop.Latitude = null;
        hop.Longitude = null;
        hop.GeoRadiusKm = null;
        hop.SampleCount = 0;
        hop.ResolvedAtUtc = null;
        hop.IdCanonicalTracerouteHopGeo = null;
        hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Pending;
        hop.UpdatedAtUtc = utcNow;
    }
}
