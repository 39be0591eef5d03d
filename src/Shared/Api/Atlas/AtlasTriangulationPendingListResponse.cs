/*
 * Lists the triangulation backlog for the dashboard as a total plus item rows, each of which can
 * carry a PoP id, a hop IP and a status of either kind.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Shared.Api.Atlas;

/// <summary>
/// Dashboard backlog for unresolved PoP region and hop fingerprint triangulation.
/// </summary>
public sealed class AtlasTriangulationPendingListResponse
{
    /// <summary>
    /// Set independently of Items, so nothing here ties it to the length of the list.
    /// </summary>
    public int TotalCount { get; init; }

    public IReadOnlyList<AtlasTriangulationPendingItemResponse> Items { get; init; } =
        Array.Empty<AtlasTriangulationPendingItemResponse>();
}

public sealed class AtlasTriangulationPendingItemResponse
{
    /// <summary>
    /// TargetKind is a free string and both status fields are nullable, so each row fills the one
    /// that applies.
    /// </summary>
    public required string TargetKind { get; init; }

    public required string Label { get; init; }

    public Guid? IdAtlasPop { get; init; }

    public string? HopIp { get; init; }

    public AtlasGeoTriangulationStatusKind? GeoTriangulationStatusKind { get; init; }

    public AtlasHopRefinementStatusKind? HopRefinementStatusKind { get; init; }

    public DateTime UpdatedAtUtc { get; init; }
}
