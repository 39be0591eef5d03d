namespace AlreLio.Atlas.Services;

/// <summary>
/// Nightly refresh of persisted per-agent measurement plans (RIPE probe and anchor sets).
/// </summary>
public interface IAtlasMeasurementPlanRefreshService
{
    /// <summary>
    /// Blocking call that rebuilds the stored plans for every agent.
    /// </summary>
    void RefreshAllAgentPlans(CancellationToken cancellationToken = default);
}
