using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Builds and persists per-agent measurement plans.
/// </summary>
public interface IAtlasMeasurementPlanner
{
    /// <summary>
    /// Returns null when no plan can be built for the agent; the bootstrap targets are included by
    /// default.
    /// </summary>
    Task<AtlasMeasurementPlanResponse?> BuildPlanForAgentAsync(
        Guid agentId,
        bool includeTriangulationBootstrap = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the latest persisted plan for an agent, or null when no row exists.
    /// </summary>
    Task<AtlasMeasurementPlanResponse?> GetPersistedPlanAsync(
        Guid agentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// True when the agent has a persisted plan on a superseded revision (chunk mode for large targetSets).
    /// </summary>
    Task<bool> HasUnsupportedLegacyPlanRevisionAsync(
        Guid agentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the plan as the agent's latest persisted revision.
    /// </summary>
    Task PersistPlanAsync(
        Guid agentId,
        AtlasMeasurementPlanResponse plan,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds a desired plan, rebasing in-flight <c>pending_pathTrace</c> contracts to desired epochs.
    /// Does not persist (dispatcher / poll-commands use this to avoid killing matrix traces).
    /// </summary>
    Task<AtlasMeasurementPlanResponse?> BuildPlanForAgentPreservingPathTracesAsync(
        Guid agentId,
        bool includeTriangulationBootstrap = true,
        CancellationToken cancellationToken = default);
}
