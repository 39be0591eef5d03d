/*
 * Holds the figures for the operations dashboard: agent, probe, landmark, country and
 * triangulation counts, census totals for mesh agents and hop IPs, and a list of recent activity
 * entries.
 */
namespace AlreLio.Shared.Api.Atlas;

/// <summary>
/// Operational summary for the Atlas dashboard.
/// </summary>
public sealed class AtlasOperationsResponse
{
    public int MeshEnabledAgents { get; init; }
    public int ProbesLast5Minutes { get; init; }
    public int ActiveLandmarks { get; init; }
    public int CountriesCovered { get; init; }
    public int TriangulationPending { get; init; }
    public int TriangulationInProgress { get; init; }
    public int CensusedMeshAgentsTotal { get; init; }
    public int CensusedMeshAgentsGeoComplete { get; init; }
    public int CensusedMeshAgentsGeoIncomplete { get; init; }
    public int CensusedHopIpsTotal { get; init; }
    public int CensusedHopIpsGeoComplete { get; init; }
    /// <summary>
    /// Defaults to an empty array, so a response built without activity serializes an empty list
    /// instead of null.
    /// </summary>
    public IReadOnlyList<AtlasActivityItem> Activity { get; init; } = Array.Empty<AtlasActivityItem>();
}

public sealed class AtlasActivityItem
{
    public required DateTime TimestampUtc { get; init; }

    public required string Kind { get; init; }

    public required string Message { get; init; }
}
