/*
 * Shapes an agent's mesh profile as returned by the API, the partial update a caller sends for it,
 * and list rows that name agents with their mesh role. The read model nests an
 * AtlasNetworkInventoryRequest as the last inventory.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Shared.Api.Atlas;

public sealed class AtlasMeshProfileResponse
{
    public Guid AgentId { get; init; }

    public bool HasMeshContact { get; init; }

    public AtlasMeshRoleKind RoleKind { get; init; }

    public Guid? IdAtlasPop { get; init; }

    public string? SiteHint { get; init; }

    public string? LastSeenIp { get; init; }

    public AtlasGeoTriangulationStatusKind? GeoTriangulationStatusKind { get; init; }

    public string? PopName { get; init; }

    public double? EffectiveLatitude { get; init; }

    public double? EffectiveLongitude { get; init; }

    public AtlasNetworkInventoryRequest? LastInventory { get; init; }
}

/// <summary>
/// Every member is nullable, so a patch may carry any subset; the type itself does not stop
/// ClearPopAssignment and IdAtlasPop from being set together.
/// </summary>
public sealed class AtlasMeshProfilePatchRequest
{
    public AtlasMeshRoleKind? RoleKind { get; init; }

    public string? SiteHint { get; init; }

    public bool? ClearPopAssignment { get; init; }

    public Guid? IdAtlasPop { get; init; }
}

public sealed class AtlasPopAgentListItemResponse
{
    public Guid AgentId { get; init; }

    public required string AgentName { get; init; }

    public AtlasMeshRoleKind RoleKind { get; init; }
}
