using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Per-agent mesh profile rows (<c>atlas_agent_mesh_profile</c>).
/// </summary>
public interface IAtlasAgentMeshProfileService
{
    /// <summary>
    /// Returns the agent's live profile, creating an enabled one without a POP on first contact.
    /// </summary>
    Task<AtlasAgentMeshProfileEntity> GetOrCreateProfileAsync(Guid agentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when the agent has no live profile.
    /// </summary>
    Task<AtlasAgentMeshProfileEntity?> FindProfileAsync(Guid agentId, CancellationToken cancellationToken = default);
}
