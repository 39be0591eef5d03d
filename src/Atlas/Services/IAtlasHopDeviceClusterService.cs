/*
 * Per-hop operations take an AlreLioDbContext supplied by the caller. The batch backfill and
 * reconcile methods instead take only a batch size and return an int count. Those batch methods
 * come in both async and synchronous forms with matching parameters.
 */
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Groups per-router-interface public traceroute hops into unified Atlas devices.
/// </summary>
public interface IAtlasHopDeviceClusterService
{
    void ApplyNormalizedHostname(AtlasTracerouteHopGeoEntity row);
    Task LinkHopAsync(AlreLioDbContext db, string hopIp, CancellationToken cancellationToken = default);
    Task MergeClustersAsync(
        AlreLioDbContext db,
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// pendingRows is an optional extra list of hop rows, null by default.
    /// </summary>
    Task EnsureDeviceLinkAsync(
        AlreLioDbContext db,
        AtlasTracerouteHopGeoEntity row,
        IReadOnlyList<AtlasTracerouteHopGeoEntity>? pendingRows = null,
        CancellationToken cancellationToken = default);

    Task PropagateCanonicalGeoAsync(
        AlreLioDbContext db,
        Guid canonicalId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes a list of hop IPs, in the same way as MergeClustersAsync.
    /// </summary>
    Task SplitClustersAndClearGeoAsync(
        AlreLioDbContext db,
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is a non-nullable string rather than an optional one.
    /// </summary>
    Task<string> ResolveMeasurementHopIpAsync(
        AlreLioDbContext db,
        string hopIp,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> ListClusterIpsAsync(
        AlreLioDbContext db,
        string hopIp,
        CancellationToken cancellationToken = default);

    Task<int> BackfillHostnameClustersAsync(
        int batchSize,
        CancellationToken cancellationToken = default);

    Task<int> ReconcileRttFingerprintClustersAsync(
        int batchSize,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous counterpart of BackfillHostnameClustersAsync, with the same parameters and int
    /// result.
    /// </summary>
    int BackfillHostnameClusters(
        int batchSize,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Synchronous counterpart of ReconcileRttFingerprintClustersAsync.
    /// </summary>
    int ReconcileRttFingerprintClusters(
        int batchSize,
        CancellationToken cancellationToken = default);
}
