namespace AlreLio.Atlas.Services;

/// <summary>
/// Schedules continuous PoP-pair path trace plans to keep traceroute measurements running
/// on a fresh refresh interval so Atlas path visualization stays current.
/// </summary>
public interface IAtlasPopPathTracePlanService
{
    /// <summary>
    /// Returns how many PoP-pair plans were created or ensured.
    /// </summary>
    Task<int> EnsurePopPairPathTracePlansAsync(CancellationToken cancellationToken = default);

    int EnsurePopPairPathTracePlans(CancellationToken cancellationToken = default);
}
