using AlreLio.Atlas.Ripe;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Central RIPE probe catalog cache. Shared by probe status diff sync and incremental
/// dashboard/ASN measurement jobs to avoid redundant full catalog fetches.
/// </summary>
public interface IAtlasRipeProbeCatalogCache
{
    /// <summary>
    /// Returns connected probes from the cache so repeat callers avoid a full fetch.
    /// </summary>
    Task<IReadOnlyList<RipeAtlasProbeRecord>> ListConnectedProbesAsync(
        RipeAtlasCredentials credentials,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops the cache so the next list call fetches a fresh catalog.
    /// </summary>
    Task InvalidateAsync(CancellationToken cancellationToken = default);

    void Invalidate(CancellationToken cancellationToken = default);
}
