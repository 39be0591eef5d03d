/*
 * Moves a prior coordinate toward a new triangulated one, trusting the new point more as the
 * landmark sample count grows. With no samples the new point is returned unchanged.
 */
using System;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Blends soft triangulation output with the declared prior using effective landmark sample count.
/// </summary>
internal static class AtlasGeoTriangulationCoordinateBlend
{
    public static (double Latitude, double Longitude) Blend(
        double priorLatitude,
        double priorLongitude,
        double newLatitude,
        double newLongitude,
        int landmarkSampleCount)
    {
        if (landmarkSampleCount <= 0)
        {
            return (newLatitude, newLongitude);
        }

        // Prior weight is 1/sqrt(n), capped at 0.85: n=1 gives 0.85, n=4 gives 0.5, n=100 gives
        // 0.1.
        var priorWeight = Math.Min(0.85, 1.0 / Math.Sqrt(landmarkSampleCount));
        var newWeight = 1.0 - priorWeight;

        // Longitude is blended through the normalized difference instead of a plain weighted
        // average, and the result is normalized again; latitude is blended linearly.
        var deltaLongitude = AtlasHopGeoRttFeasibleRegion.NormalizeLongitude(newLongitude - priorLongitude);
        var longitude = AtlasHopGeoRttFeasibleRegion.NormalizeLongitude(priorLongitude + deltaLongitude * newWeight);

        return (
            priorLatitude * priorWeight + newLatitude * newWeight,
            longitude);
    }
}
