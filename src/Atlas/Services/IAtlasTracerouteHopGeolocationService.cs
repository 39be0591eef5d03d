/*
 * Resolves hop IPs to geo rows, either one at a time or in bulk as dictionaries keyed by string.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasTracerouteHopGeolocationService
{
    /// <summary>
    /// The result is nullable, so a single hop IP may resolve to no row.
    /// </summary>
    Task<AtlasTracerouteHopGeoEntity?> ResolveOrEnqueueAsync(
        string hopIp,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyDictionary<string, AtlasTracerouteHopGeoEntity>> ResolveManyAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Same parameters and result shape as ResolveManyAsync.
    /// </summary>
    Task<IReadOnlyDictionary<string, AtlasTracerouteHopGeoEntity>> ResolveManyCachedAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);
}
