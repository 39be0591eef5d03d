/*
 * Builds and reads the "prb:<probe id>" external ids that tie mirrored RIPE Atlas probe rows to
 * probe numbers, using the invariant culture in both directions. It also declares the result
 * records the probe sync returns.
 */
using System.Globalization;

namespace AlreLio.Atlas.Services;

/// <summary>Stable <see cref="AlreLio.Shared.Persistence.Atlas.AtlasGeoReferenceTargetEntity.ExternalId"/> for mirrored RIPE Atlas probe landmarks.</summary>
internal static class AtlasRipeProbeLandmarkExternalId
{
    private const string Prefix = "prb:";

    internal static string Format(int probeId) =>
        Prefix + probeId.ToString(CultureInfo.InvariantCulture);

    internal static bool TryParse(string? externalId, out int probeId)
    {
        probeId = 0;
        if (string.IsNullOrWhiteSpace(externalId)
            || !externalId.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The prefix matches in any case and only positive ids count. Example: "PRB:42" gives 42
        // and true; "prb:0", "prb:-3" and "prb:x" give false.
        return int.TryParse(
                   externalId.AsSpan(Prefix.Length),
                   NumberStyles.Integer,
                   CultureInfo.InvariantCulture,
                   out probeId)
               && probeId > 0;
    }
}

public sealed record AtlasRipeProbeLandmarkNewProbe(
    int ProbeId,
    double Latitude,
    double Longitude,
    string? CountryCode,
    string? Hostname,
    string? Ipv4);

/// <summary>
/// UpsertedCount counts both created and revived rows. NewProbes lists only the created ones.
/// </summary>
public sealed record AtlasRipeProbeLandmarkSyncResult(
    int UpsertedCount,
    IReadOnlyList<AtlasRipeProbeLandmarkNewProbe> NewProbes);
