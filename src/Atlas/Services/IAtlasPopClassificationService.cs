/*
 * Classifies Atlas PoPs through a batch pass over pending agents, in async and sync forms, or by
 * reclassifying one PoP by id.
 */
namespace AlreLio.Atlas.Services;

public interface IAtlasPopClassificationService
{
    Task ClassifyPendingAgentsAsync(CancellationToken cancellationToken = default);

    /// <summary>Legacy sync adapter over <see cref="ClassifyPendingAgentsAsync" />.</summary>
    void ClassifyPendingAgents(CancellationToken cancellationToken = default);

    Task ReclassifyPopAsync(Guid popId, CancellationToken cancellationToken = default);
}
