using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Lists persisted Atlas measurement plans for the portal (latest revision per agent; RIPE rows by ASN).
/// </summary>
public interface IAtlasMeasurementPlanListingService
{
    /// <summary>
    /// Lists only the latest revision per agent.
    /// </summary>
    Task<IReadOnlyList<AtlasMeasurementPlanListItemResponse>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the latest persisted plan for an agent, or null when no row exists.
    /// Probe targets include DNS-catalog domains plus project_settings-driven Atlas extra probes
    /// (system domains and/or explicit hostnames) until overrides replace them.
    /// </summary>
    Task<AtlasMeasurementPlanDetailResponse?> FindByAgentAsync(Guid agentId, CancellationToken cancellationToken = default);
}
