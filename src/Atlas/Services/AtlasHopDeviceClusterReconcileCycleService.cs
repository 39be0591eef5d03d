/*
 * Runs one device-cluster reconcile cycle in two phases: hostname backfill, then RTT fingerprint
 * merge. Both run through the cluster service, and progress is reported at the start and end of
 * each. A separately created context is used only to count the hostname backlog before backfill
 * starts. The cycle returns the completed payload from progress with both counts.
 */
using AlreLio.Data;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasHopDeviceClusterReconcileCycleService
    : IAtlasHopDeviceClusterReconcileCycleService
{
    /// <summary>
    /// Used only for the backlog count; each call creates its own context and disposes it when
    /// done.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasHopDeviceClusterService _clusterService;

    public AtlasHopDeviceClusterReconcileCycleService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasHopDeviceClusterService clusterService)
    {
        _dbFactory = dbFactory;
        _clusterService = clusterService;
    }

    public async Task<string> RunReconcileCycleAsync(
        ITaskCycleProgress progress,
        int batchSize,
        CancellationToken cancellationToken = default)
    {
        // The backlog is counted before backfill, so the total reflects rows pending at the start.
        // A zero count is reported as null, meaning no total, rather than a total of 0.
        var hostnameBacklog = await CountHostnameBacklogAsync(cancellationToken).ConfigureAwait(false);
        await progress.ReportPhaseAsync(
            "hop_device_cluster_backfill",
            "Hop device cluster: hostname backfill",
            0,
            hostnameBacklog > 0 ? hostnameBacklog : null,
            "hops",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var backfilled = await _clusterService
            .BackfillHostnameClustersAsync(batchSize, cancellationToken)
            .ConfigureAwait(false);

        await progress.ReportPhaseAsync(
            "hop_device_cluster_backfill",
            "Hop device cluster: hostname backfill",
            backfilled,
            hostnameBacklog > 0 ? hostnameBacklog : null,
            "hops",
            new Dictionary<string, int> { ["backfilled"] = backfilled },
            cancellationToken).ConfigureAwait(false);

        // The merge phase has no counted backlog, so batchSize stands in as its total.
        await progress.ReportPhaseAsync(
            "hop_device_cluster_merge",
            "Hop device cluster: RTT fingerprint merge",
            0,
            batchSize,
            "hops",
            cancellationToken: cancellationToken).ConfigureAwait(false);

        var merged = await _clusterService
            .ReconcileRttFingerprintClustersAsync(batchSize, cancellationToken)
            .ConfigureAwait(false);

        await progress.ReportPhaseAsync(
            "hop_device_cluster_merge",
            "Hop device cluster: RTT fingerprint merge",
            merged,
            batchSize,
            "hops",
            new Dictionary<string, int> { ["merged_clusters"] = merged },
            cancellationToken).ConfigureAwait(false);

        // The final payload repeats both counts under different keys than the per-phase reports:
        // hostname_backfilled and clusters_merged.
        return progress.BuildCompletedPayload(
            "hop_device_cluster_merge",
            "Hop device cluster reconcile complete",
            new Dictionary<string, int>
            {
                ["hostname_backfilled"] = backfilled,
                ["clusters_merged"] = merged
            },
            "hops");
    }

    /// <summary>
    /// Backlog means rows with a raw hostname but no normalized hostname yet.
    /// </summary>
    private async Task<int> CountHostnameBacklogAsync(CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => x.Hostname != null && x.NormalizedHostname == null)
            .CountAsync(cancellationToken)
            .ConfigureAwait(false);
    }
}
