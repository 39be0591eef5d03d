namespace AlreLio.Atlas.Services;

/// <summary>
/// Column contract + sample filter rules for <c>atlas.atlas_triangulation_contributor_best_rtt</c>.
/// </summary>
internal static class AtlasTriangulationContributorBestRttRules
{
    /// <summary>Exclusive lower bound for RTT samples that are eligible for storage.</summary>
    internal const double MinStoredRttMs = 0d;

    /// <summary>
    /// Status is matched case-insensitively, and RTT must be strictly above zero, so zero, negative
    /// and NaN samples are dropped.
    /// </summary>
    internal static bool IsEligibleSample(AtlasTriangulationRttSampleRow row) =>
        string.Equals(row.StatusKind, "success", StringComparison.OrdinalIgnoreCase) &&
        row.RttMs > MinStoredRttMs;

    internal static bool HasContributorIdentity(
        string probeSourceKind,
        Guid? sourceAgentId,
        Guid? landmarkId)
    {
        // Kind matching is ordinal and case-sensitive, so "Mesh" falls through to the generic rule
        // below.
        if (string.Equals(probeSourceKind, "mesh", StringComparison.Ordinal))
        {
            // Mesh rows need a non-empty agent id; a landmark id alone does not qualify.
            return sourceAgentId is not null && sourceAgentId.Value != Guid.Empty;
        }

        if (string.Equals(probeSourceKind, "ripe", StringComparison.Ordinal))
        {
            // Guid.Empty counts as missing here too; the agent id is ignored.
            return landmarkId is not null && landmarkId.Value != Guid.Empty;
        }

        // Other producers: require at least one identity.
        return sourceAgentId is not null && sourceAgentId.Value != Guid.Empty ||
               landmarkId is not null && landmarkId.Value != Guid.Empty;
    }
}

/// <summary>
/// One <c>atlas_triangulation_contributor_best_rtt</c> row (best RTT per contributor).
/// </summary>
public sealed record AtlasTriangulationContributorBestRttRow(
    string TargetKind,
    string TargetIp,
    Guid? IdAtlasPop,
    string ProbeSourceKind,
    string SampleKind,
    Guid? SourceAgentId,
    Guid? LandmarkId,
    double BestRttMs,
    DateTime BestDetectedAtUtc,
    int SampleCountTotal);
