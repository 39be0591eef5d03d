/*
 * Writes an RTT-constrained position, radius, sample count and timestamp onto a hop geo row in
 * place and then sets its refinement status. When completeReady is true the row becomes Complete
 * and gets ResolvedAtUtc stamped. Otherwise it goes to InProgress and ResolvedAtUtc is cleared.
 * Nothing is persisted here.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Applies spherical RTT feasibility to a mesh hop-geo row (retriangulation periodic maintenance).
/// </summary>
internal static class AtlasHopMeshGeoEstimateApply
{
    /// <summary>
    /// Completed mirrors completeReady. InferredCountryCode is the argument returned exactly as
    /// passed, without trimming.
    /// </summary>
    internal sealed record ApplyResult(bool Completed, string? InferredCountryCode);

    internal static ApplyResult ApplyProvisionalEstimate(
        AtlasTracerouteHopGeoEntity hop,
        (double Latitude, double Longitude, double GeoRadiusKm) constrained,
        string? inferredCountryCode,
        int sampleCount,
        DateTime utcNow,
        bool completeReady)
    {
        hop.Latitude = constrained.Latitude;
        hop.Longitude = constrained.Longitude;
        hop.GeoRadiusKm = constrained.GeoRadiusKm;
        hop.SampleCount = sampleCount;
        hop.UpdatedAtUtc = utcNow;
        // A blank inferred code leaves the existing CountryCode untouched instead of clearing it.
        // A non-blank code is trimmed before it is stored.
        if (!string.IsNullOrWhiteSpace(inferredCountryCode))
        {
            hop.CountryCode = inferredCountryCode.Trim();
        }

        if (completeReady)
        {
            hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Complete;
            hop.ResolvedAtUtc = utcNow;
            return new ApplyResult(Completed: true, inferredCountryCode);
        }

        hop.RefinementStatusKind = AtlasHopRefinementStatusKind.InProgress;
        // Clearing this means a row that was Complete earlier does not keep a resolution time
        // while it is InProgress.
        hop.ResolvedAtUtc = null;
        return new ApplyResult(Completed: false, inferredCountryCode);
    }
}
