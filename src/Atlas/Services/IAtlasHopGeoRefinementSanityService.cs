namespace AlreLio.Atlas.Services;

/// <summary>
/// Runs forensic PoP-vs-hop RTT checks and applies recovery.
/// </summary>
public interface IAtlasHopGeoRefinementSanityService
{
    /// <summary>
    /// Returns how many hops were recovered; the sync overload is the blocking counterpart.
    /// </summary>
    Task<int> RunScheduledRecoveryAsync(CancellationToken cancellationToken = default);
    int RunScheduledRecovery(CancellationToken cancellationToken = default);
}
