/*
 * Runs one geo reference sync cycle in a fixed order: RIPE anchors first, then probe landmarks,
 * then cache invalidation and follow-up work for newly seen probes. The same progress object is
 * handed to both sync services, so their own reporting falls between this method's anchor phase
 * and its final payload. Counts from both steps are gathered into a single completion payload that
 * becomes the method's string result.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Persistence;

namespace AlreLio.Atlas.Services;

/// <summary>Scheduled RIPE Atlas geo reference sync: anchors + probe landmarks (no target geo resolution).</summary>
public sealed class AtlasGeoReferenceSyncCycleService : IAtlasGeoReferenceSyncCycleService
{
    private IAtlasRipeAnchorSyncService _anchorSync;

    private IAtlasRipeProbeLandmarkSyncService _probeLandmarkSync;

    private IAtlasRipeProbeCatalogCache _probeCatalogCache;

    private IAtlasRipeProbeIncrementalRefinementService _probeIncrementalRefinement;

    public AtlasGeoReferenceSyncCycleService(
        IAtlasRipeAnchorSyncService anchorSync,
        IAtlasRipeProbeLandmarkSyncService probeLandmarkSync,
        IAtlasRipeProbeCatalogCache probeCatalogCache,
        IAtlasRipeProbeIncrementalRefinementService probeIncrementalRefinement)
    {
        _anchorSync = anchorSync;
        _probeLandmarkSync = probeLandmarkSync;
        _probeCatalogCache = probeCatalogCache;
        _probeIncrementalRefinement = probeIncrementalRefinement;
    }

    public async System.Threading.Tasks.Task<string> RunSyncCycleAsync(ITaskCycleProgress progress, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken))
    {
        await progress.ReportPhaseAsync("geo_reference_sync_anchors", "Geo reference sync: RIPE anchors", 0, null, "anchors", null, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        int anchorsSynced = await _anchorSync.SyncAnchorsAsync(progress, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // Reports the anchor phase a second time with the synced count as progress. The total is
        // left null when nothing was synced, so a zero count gives no total of zero.
        await progress.ReportPhaseAsync("geo_reference_sync_anchors", "Geo reference sync: RIPE anchors", anchorsSynced, (anchorsSynced <= 0) ? new int?() : new int?(anchorsSynced), "anchors", new System.Collections.Generic.Dictionary<string, int> { ["anchors_synced"] = anchorsSynced }, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        AtlasRipeProbeLandmarkSyncResult probeResult = await _probeLandmarkSync.SyncProbeLandmarksAsync(progress, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        // The catalog cache is dropped right after probe landmarks are upserted and before new
        // probes are queued, so later catalog reads go back past the cache instead of using
        // entries from before this sync.
        _probeCatalogCache.Invalidate(cancellationToken);
        // Refinement measurements are queued only for probes that this sync reported as new; an
        // empty list skips the call.
        if (probeResult.NewProbes.Count > 0)
        {
            _probeIncrementalRefinement.EnqueueMeasurementsForNewProbes(probeResult.NewProbes, cancellationToken);
        }
        System.Collections.Generic.Dictionary<string, int> payload = new System.Collections.Generic.Dictionary<string, int>
        {
            ["anchors_synced"] = anchorsSynced,
            ["probes_upserted"] = probeResult.UpsertedCount,
            ["new_probes"] = probeResult.NewProbes.Count
        };
        // The probe phase name is used as the completion key because probe sync is the last step;
        // the payload holds anchors_synced, probes_upserted and new_probes.
        return progress.BuildCompletedPayload("geo_reference_sync_probes", "Geo reference sync complete", payload, "probes");
    }
}
