/*
 * Keeps one list of connected RIPE Atlas probes in memory, tagged with the API key that loaded it
 * and an expiry time. Readers check that snapshot under a lock. On a miss, callers queue on a
 * semaphore so only one fetch through the catalog client runs at a time, and each queued caller
 * checks the snapshot again before fetching. Invalidation clears the snapshot so the next read
 * reloads.
 */
namespace AlreLio.Atlas.Services;

using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>Singleton in-memory RIPE probe catalog snapshot with TTL and single-flight refresh.</summary>
public sealed class AtlasRipeProbeCatalogCache : IAtlasRipeProbeCatalogCache
{
    private readonly IRipeAtlasProbeCatalogClient _catalogClient;
    private readonly AtlasConfig _atlasConfig;
    private readonly ILogger<AtlasRipeProbeCatalogCache> _logger;
    /// <summary>
    /// _gate keeps the list, key and expiry consistent with each other; the separate semaphore
    /// exists because a lock cannot be held across an await.
    /// </summary>
    private readonly object _gate = new();
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private IReadOnlyList<RipeAtlasProbeRecord>? _cachedProbes;
    private string? _cachedApiKey;
    private DateTime _expiresAtUtc = DateTime.MinValue;

    public AtlasRipeProbeCatalogCache(
        IRipeAtlasProbeCatalogClient catalogClient,
        AtlasConfig atlasConfig,
        ILogger<AtlasRipeProbeCatalogCache> logger)
    {
        _catalogClient = catalogClient;
        _atlasConfig = atlasConfig;
        _logger = logger;
    }

    public async Task<IReadOnlyList<RipeAtlasProbeRecord>> ListConnectedProbesAsync(
        RipeAtlasCredentials credentials,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        if (string.IsNullOrWhiteSpace(credentials.ApiKey))
        {
            throw new ArgumentException("API key is required.", nameof(credentials));
        }

        // The TTL is read once per call: with 10 minutes, a load finishing at time T serves hits
        // until just before T plus 10 minutes, and zero or a negative value makes every later
        // lookup miss.
        var ttlMinutes = _atlasConfig.RipeProbeCatalogCacheTtlMinutes;
        var now = DateTime.UtcNow;
        if (TryGetCached(credentials.ApiKey, now) is { } hit)
        {
            return hit;
        }

        // If cancellation fires while waiting, WaitAsync throws before the try block, so no
        // Release runs for a gate that was never taken.
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Rule: a concurrent caller may have populated the cache while we waited for the gate.
            if (TryGetCached(credentials.ApiKey, DateTime.UtcNow) is { } afterGate)
            {
                return afterGate;
            }

            // If the fetch throws, the snapshot is left unchanged and the next call tries again.
            var probes = await _catalogClient.ListAllConnectedProbesAsync(
                credentials,
                null,
                cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                // A different API key replaces the cached one, so callers alternating keys trigger
                // a reload each time.
                _cachedProbes = probes;
                _cachedApiKey = credentials.ApiKey;
                // Expiry is counted from when the fetch finishes, not from when the call started.
                _expiresAtUtc = DateTime.UtcNow.AddMinutes(ttlMinutes);
            }

            _logger.LogInformation(
                "Atlas RIPE probe catalogue cache loaded: {ProbeCount} connected probes (global status=1 list used to pick RIPE Atlas probes for hop and POP geolocation measurements); cache valid {TtlMinutes} min.",
                probes.Count,
                ttlMinutes);

            return probes;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// It only resets the fields, so it returns an already completed task.
    /// </summary>
    public Task InvalidateAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            _cachedProbes = null;
            _cachedApiKey = null;
            _expiresAtUtc = DateTime.MinValue;
        }

        return Task.CompletedTask;
    }

    public void Invalidate(CancellationToken cancellationToken = default)
    {
        SyncOverAsync.Run(() => this.InvalidateAsync(cancellationToken));
    }

    /// <summary>
    /// Returns the shared list instance or null; an empty list from the catalog is not null and
    /// still counts as a hit.
    /// </summary>
    private IReadOnlyList<RipeAtlasProbeRecord>? TryGetCached(
        string apiKey,
        DateTime nowUtc)
    {
        lock (_gate)
        {
            // Rule: cache hit requires matching PAT and unexpired TTL window.
            if (_cachedProbes is not null &&
                string.Equals(_cachedApiKey, apiKey, StringComparison.Ordinal) &&
                nowUtc < _expiresAtUtc)
            {
                return _cachedProbes;
            }
        }

        return null;
    }
}
