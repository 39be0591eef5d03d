/*
 * Converts probe results from landmarks, RIPE Atlas probes and mesh agents into triangulation
 * samples. Each sample holds an observer's coordinates, an optional country code, a positive RTT
 * and an observer key. Hop-refinement results are recognized by a test key made of a fixed prefix
 * plus the hop IP, which BuildHopRefinementTestKey writes and TryParseHopIp reads back. Samples
 * lacking a usable RTT, location or lookup entry are skipped rather than reported.
 */
using System.Globalization;
using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

public static class AtlasRttTriangulationAdapters
{
    private const string HopRefinementPrefix = "hop_refinement:";

    /// <summary>
    /// True only for successful results that carry an RTT and a hop-refinement test key.
    /// </summary>
    public static bool IsHopRefinementSample(AtlasProbeResultItem sample)
        => sample.TestKey.StartsWith(HopRefinementPrefix, StringComparison.Ordinal) &&
           sample.RttMs.HasValue &&
           sample.StatusKind == AtlasProbeStatusKind.Success;

    /// <summary>
    /// The out value is empty when the prefix is missing; a prefix with a blank remainder returns
    /// false but leaves that remainder in hopIp.
    /// </summary>
    public static bool TryParseHopIp(string testKey, out string hopIp)
    {
        hopIp = string.Empty;
        if (!testKey.StartsWith(HopRefinementPrefix, StringComparison.Ordinal))
        {
            return false;
        }

        hopIp = testKey[HopRefinementPrefix.Length..];
        return !string.IsNullOrWhiteSpace(hopIp);
    }

    public static string BuildHopRefinementTestKey(string hopIp) => HopRefinementPrefix + hopIp;

    /// <summary>
    /// Coordinates and country come from the landmark found through the test key, and the observer
    /// key is that landmark's id in 32-digit hex form.
    /// </summary>
    public static IReadOnlyList<AtlasRttTriangulationSample> FromLandmarkSamples(
        IReadOnlyList<AtlasProbeResultItem> samples,
        IReadOnlyDictionary<Guid, AtlasGeoReferenceTargetEntity> landmarksById)
    {
        var rows = new List<AtlasRttTriangulationSample>();
        foreach (var sample in samples)
        {
            if (sample.RttMs is not { } rtt || rtt <= 0)
            {
                continue;
            }

            if (!AtlasGeoTriangulationEstimator.TryParseLandmarkId(sample.TestKey, out var landmarkId) ||
                !landmarksById.TryGetValue(landmarkId, out var landmark))
            {
                continue;
            }

            rows.Add(new AtlasRttTriangulationSample(
                landmark.Latitude,
                landmark.Longitude,
                landmark.CountryCode,
                rtt,
                landmark.Id.ToString("N")));
        }

        return rows;
    }

    public static IReadOnlyList<AtlasRttTriangulationSample> FromRipeSamples(
        IReadOnlyList<RipeAtlasProbePingSample> samples)
    {
        var rows = new List<AtlasRttTriangulationSample>();
        foreach (var sample in samples)
        {
            // Requires a successful ping with positive RTT and both coordinates; the probe id,
            // formatted with the invariant culture, becomes the observer key.
            if (!sample.Success || sample.RttMs is not > 0 || sample.Latitude is null || sample.Longitude is null)
            {
                continue;
            }

            rows.Add(new AtlasRttTriangulationSample(
                sample.Latitude.Value,
                sample.Longitude.Value,
                sample.CountryCode,
                sample.RttMs.Value,
                sample.ProbeId.ToString(CultureInfo.InvariantCulture)));
        }

        return rows;
    }

    public static IReadOnlyList<AtlasRttTriangulationSample> FromMeshHopSamples(
        IReadOnlyList<AtlasProbeResultItem> samples,
        IReadOnlyDictionary<Guid, (double Latitude, double Longitude, Guid AgentId)> observersByAgentId)
    {
        var rows = new List<AtlasRttTriangulationSample>();
        foreach (var sample in samples)
        {
            if (sample.RttMs is not { } rtt || rtt <= 0)
            {
                continue;
            }

            // Only hop-refinement results are used; the hop IP itself is discarded here.
            if (!TryParseHopIp(sample.TestKey, out _))
            {
                continue;
            }

            if (sample.SourceAgentId is not { } sourceAgentId ||
                !observersByAgentId.TryGetValue(sourceAgentId, out var observer))
            {
                continue;
            }

            // The source agent's coordinates place the observer and no country code is set; the
            // key comes from the agent id stored in the lookup value.
            rows.Add(new AtlasRttTriangulationSample(
                observer.Latitude,
                observer.Longitude,
                null,
                rtt,
                observer.AgentId.ToString("N")));
        }

        return rows;
    }
}
