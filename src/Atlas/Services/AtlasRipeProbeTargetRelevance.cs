/*
 * Decides whether a newly created probe matters to a hop or POP refinement target. Both entry
 * points pass the target's coordinates, country and radius to one shared check. That check
 * requires the probe to fall inside a box around the target and, when the target has a country, to
 * match it.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Atlas.Services;

internal static class AtlasRipeProbeTargetRelevance
{
    internal static bool IsProbeRelevantToHopTarget(
        AtlasRipeProbeLandmarkNewProbe probe,
        HopIncrementalRefinementTarget target,
        AtlasConfig config) =>
        IsProbeRelevant(
            probe,
            target.Latitude,
            target.Longitude,
            target.CountryCode,
            target.GeoRadiusKm,
            config);

    internal static bool IsProbeRelevantToPopTarget(
        AtlasRipeProbeLandmarkNewProbe probe,
        PopIncrementalRefinementTarget target,
        AtlasConfig config) =>
        IsProbeRelevant(
            probe,
            target.Latitude,
            target.Longitude,
            target.CountryCode,
            target.GeoRadiusKm,
            config);

    private static bool IsProbeRelevant(
        AtlasRipeProbeLandmarkNewProbe probe,
        double targetLatitude,
        double targetLongitude,
        string? targetCountryCode,
        double? targetGeoRadiusKm,
        AtlasConfig config)
    {
        // Example: a configured padding of 50 km plus a 20 km target radius gives a 70 km box; a
        // null radius leaves just the 50 km padding.
        var paddingKm = config.RipeGeoRefinementBboxPaddingKm + (targetGeoRadiusKm ?? 0);
        var bbox = AtlasRipeGeographicBoundingBox.FromSeedCoordinates(
            [(targetLatitude, targetLongitude)],
            paddingKm);

        if (!bbox.Contains(probe.Latitude, probe.Longitude))
        {
            return false;
        }

        // When the target has no country, the box alone decides.
        if (string.IsNullOrWhiteSpace(targetCountryCode))
        {
            return true;
        }

        // A probe with no country never matches a target that has one. The target code is trimmed
        // but the probe code is not.
        return string.Equals(
            probe.CountryCode,
            targetCountryCode.Trim(),
            StringComparison.OrdinalIgnoreCase);
    }
}
