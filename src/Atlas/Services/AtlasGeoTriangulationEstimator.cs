/*
 * Static helpers that turn RTT probe results against known landmarks into coordinate estimates.
 * Samples are matched to landmarks through AtlasRttTriangulationAdapters using the landmark
 * dictionary. The constrained estimate hands the matched samples to AtlasRttTriangulationEstimator
 * with a profile and an optional declared country. The weighted estimate computes a plain centroid
 * with inverse-RTT weights. Internal helpers pick triangulation samples by their test-key prefix,
 * read the landmark id from that key, judge country-inference confidence, pull a distant centroid
 * toward a catalog position and measure great-circle distance.
 */
using System.Linq;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public static class AtlasGeoTriangulationEstimator
{
    private const string TriangulationTestKeyPrefix = "triangulation:";

    public static AtlasRttGeoEstimate ComputeConstrainedEstimate(
        System.Collections.Generic.IReadOnlyList<AtlasProbeResultItem> positionSamples,
        System.Collections.Generic.IReadOnlyDictionary<System.Guid, AtlasGeoReferenceTargetEntity> landmarksById,
        string? declaredPopCountryCode = null,
        System.Collections.Generic.IReadOnlyList<AtlasProbeResultItem>? countryInferenceSamples = null,
        AtlasRttTriangulationProfile? profile = null)
    {
        // Country inference uses the position samples unless a separate set is supplied.
        var countrySource = countryInferenceSamples ?? positionSamples;
        var triangulationProfile = profile
            ?? AtlasRttTriangulationProfile.PopTriangulation(new AlreLio.Shared.Configuration.AtlasConfig());
        var positionTri = AtlasRttTriangulationAdapters.FromLandmarkSamples(positionSamples, landmarksById);
        var countryTri = AtlasRttTriangulationAdapters.FromLandmarkSamples(countrySource, landmarksById);
        return AtlasRttTriangulationEstimator.Compute(
            positionTri,
            triangulationProfile,
            declaredPopCountryCode,
            countryTri);
    }

    /// <summary>
    /// Returns null when no sample maps to a landmark or the summed weight is not positive.
    /// </summary>
    public static (double Latitude, double Longitude)? ComputeWeightedEstimate(
        System.Collections.Generic.IReadOnlyList<AtlasProbeResultItem> samples,
        System.Collections.Generic.IReadOnlyDictionary<System.Guid, AtlasGeoReferenceTargetEntity> landmarksById)
    {
        var triangulationSamples = AtlasRttTriangulationAdapters.FromLandmarkSamples(samples, landmarksById);

        if (triangulationSamples.Count == 0)
        {
            return null;
        }

        double weightedLatitude = 0;
        double weightedLongitude = 0;
        double totalWeight = 0;

        foreach (var sample in triangulationSamples)
        {
            // A faster landmark counts more: 10 ms gives weight 0.1 and 50 ms gives 0.02.
            // Landmarks at latitude 0 (10 ms) and latitude 12 (50 ms) average to 0.24 / 0.12 = 2.
            // Longitude is averaged the same way.
            var weight = 1.0 / sample.RttMs;
            weightedLatitude += sample.ObserverLatitude * weight;
            weightedLongitude += sample.ObserverLongitude * weight;
            totalWeight += weight;
        }

        if (totalWeight <= 0)
        {
            return null;
        }

        return (weightedLatitude / totalWeight, weightedLongitude / totalWeight);
    }

    /// <summary>
    /// A sample counts only if its key has the triangulation prefix, it has an RTT value and its
    /// status is Success.
    /// </summary>
    internal static bool IsTriangulationSample(AtlasProbeResultItem sample) =>
        sample.TestKey.StartsWith(TriangulationTestKeyPrefix, System.StringComparison.Ordinal)
        && sample.RttMs.HasValue
        && sample.StatusKind == AtlasProbeStatusKind.Success;

    internal static bool TryParseLandmarkId(string testKey, out System.Guid landmarkId)
    {
        landmarkId = default;
        if (!testKey.StartsWith(TriangulationTestKeyPrefix, System.StringComparison.Ordinal))
        {
            return false;
        }

        // The text after the prefix must be a GUID in "N" format, which is 32 hex digits with no
        // hyphens; any other form makes this return false.
        return System.Guid.TryParseExact(
            testKey[TriangulationTestKeyPrefix.Length..],
            "N",
            out landmarkId);
    }

    /// <summary>
    /// The inferred country's score is looked up with the dictionary's own comparer, while rivals
    /// are excluded by a case-insensitive match.
    /// </summary>
    internal static bool IsCountryInferenceConfident(
        System.Collections.Generic.IReadOnlyDictionary<string, double> countryScores,
        string inferredCountry)
    {
        if (!countryScores.TryGetValue(inferredCountry, out var inferredScore))
        {
            return false;
        }

        var secondBest = System.Linq.Enumerable.Max(
            System.Linq.Enumerable.Where(countryScores, x => !inferredCountry.Equals(x.Key, System.StringComparison.OrdinalIgnoreCase))
                .Select(x => x.Value)
                .DefaultIfEmpty(0d));
        // Inference is confident when no rival has a positive score or when the leader beats the
        // runner-up by 15%. For example, a runner-up of 0.5 needs at least 0.575, so 0.6 passes
        // and 0.55 fails.
        return secondBest <= 0 || inferredScore >= secondBest * 1.15;
    }

    internal static (double Latitude, double Longitude) ConstrainToLand(
        double centroidLat,
        double centroidLon,
        double catalogLat,
        double catalogLon)
    {
        var distanceKm = HaversineDistanceKm(
            centroidLat,
            centroidLon,
            catalogLat,
            catalogLon);

        // A centroid within 800 km of the catalog position is kept as it is.
        if (distanceKm <= 800)
        {
            return (centroidLat, centroidLon);
        }

        // Beyond 800 km the result moves 40% of the way toward the catalog point, component by
        // component: centroid latitude 10 with catalog latitude 20 gives 14.
        const double blend = 0.4;
        var latitude = centroidLat * (1.0 - blend) + catalogLat * blend;
        var longitude = centroidLon * (1.0 - blend) + catalogLon * blend;
        return (latitude, longitude);
    }

    internal static double HaversineDistanceKm(
        double lat1,
        double lon1,
        double lat2,
        double lon2)
    {
        var dLat = DegreesToRadians(lat2 - lat1);
        var dLon = DegreesToRadians(lon2 - lon1);
        var a = System.Math.Sin(dLat / 2) * System.Math.Sin(dLat / 2)
            + System.Math.Cos(DegreesToRadians(lat1)) * System.Math.Cos(DegreesToRadians(lat2))
            * System.Math.Sin(dLon / 2) * System.Math.Sin(dLon / 2);
        var c = 2 * System.Math.Atan2(System.Math.Sqrt(a), System.Math.Sqrt(1 - a));
        // Uses a mean Earth radius of 6371 km, so one degree of latitude comes to about 111.2 km.
        const double earthRadiusKm = 6371.0;
        return earthRadiusKm * c;
    }

    private static double DegreesToRadians(double degrees) =>
        degrees * System.Math.PI / 180.0;
}
