using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Atlas;

/// <summary>Per-agent mesh participation hints (geography and roles) persisted in the alrelio catalogue.</summary>
public sealed class AtlasAgentMeshProfileEntity
{
    public Guid Id { get; set; }

    /// <summary>
    /// Mesh settings for one agent; DeletedAt soft-deletes the row.
    /// </summary>
    public Guid IdAgent { get; set; }

    /// <summary>Whether the alrelio should opt the agent into mesh participation workflows.</summary>
    public bool Enabled { get; set; }

    public AtlasMeshRoleKind RoleKind { get; set; }

    /// <summary>Whether this node should contribute distinct BGP/BMP sensor workload when other candidates exist.</summary>
    public bool SentinelBackup { get; set; }

    /// <summary>
    /// Null when no PoP is assigned; SiteHint can stand in.
    /// </summary>
    public Guid? IdAtlasPop { get; set; }

    /// <summary>Optional free-form site tag when PoP metadata is incomplete.</summary>
    public string? SiteHint { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? DeletedAt { get; set; }
}
