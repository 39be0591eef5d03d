using AlreLio.Shared.Persistence;

namespace AlreLio.Atlas.Services;

public interface IAtlasGeoReferenceDiscoveryService
{
    /// <summary>
    /// Returns a one-line summary of the discovery pass.
    /// </summary>
    Task<string> DiscoverFromRecentHopsAsync(
        ITaskCycleProgress? progress = null,
        CancellationToken cancellationToken = default);

    void DiscoverFromRecentHops(CancellationToken cancellationToken = default);
}
