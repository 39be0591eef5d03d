/*
 * Runs the two batch jobs synchronously through SyncOverAsync.Run and returns the same counts as
 * their async forms.
 */
using AlreLio.Shared.Hosting;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasHopDeviceClusterService
{
    public int BackfillHostnameClusters(int batchSize, CancellationToken cancellationToken = default)
        => SyncOverAsync.Run(() => BackfillHostnameClustersAsync(batchSize, cancellationToken));

    public int ReconcileRttFingerprintClusters(int batchSize, CancellationToken cancellationToken = default)
        => SyncOverAsync.Run(() => ReconcileRttFingerprintClustersAsync(batchSize, cancellationToken));
}
