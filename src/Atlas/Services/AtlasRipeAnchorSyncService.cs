/*
 * Refreshes geo reference landmark targets from RIPE Atlas anchors. When RIPE is configured and an
 * API key resolves, the active anchor list is fetched, anchors rejected by the anycast exclusion
 * rule are skipped, and each remaining anchor is upserted through the mutation service, with
 * progress reported on every tenth processed anchor. When RIPE is not configured, no remote call
 * is made. Instead, existing bootstrap targets whose hostname contains the RIPE anchors domain are
 * loaded in one context, each is marked active only if it holds an address, and all are saved
 * together. The synchronous entry point blocks on the async path through SyncOverAsync.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Atlas.Seed;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>Syncs RIPE anchor metadata into geo reference targets.</summary>
public sealed class AtlasRipeAnchorSyncService : IAtlasRipeAnchorSyncService
{
    /// <summary>
    /// A factory rather than a shared context; only the unconfigured path opens a context, and it
    /// is disposed when that method returns.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly AtlasConfig _atlasConfig;
    private readonly IRipeAtlasAnchorClient _anchorClient;
    private readonly IAtlasGeoReferenceMutationService _mutation;
    private readonly ILogger<AtlasRipeAnchorSyncService> _logger;

    public AtlasRipeAnchorSyncService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        AtlasConfig atlasConfig,
        IRipeAtlasAnchorClient anchorClient,
        IAtlasGeoReferenceMutationService mutation,
        ILogger<AtlasRipeAnchorSyncService> logger)
    {
        _dbFactory = dbFactory;
        _atlasConfig = atlasConfig;
        _anchorClient = anchorClient;
        _mutation = mutation;
        _logger = logger;
    }

    /// <summary>
    /// Convenience overload that runs the sync without progress reporting.
    /// </summary>
    public Task<int> SyncAnchorsAsync(CancellationToken cancellationToken = default) =>
        SyncAnchorsAsync(progress: null, cancellationToken);

    public async Task<int> SyncAnchorsAsync(ITaskCycleProgress? progress, CancellationToken cancellationToken = default)
    {
        // In this branch the count returned is the number of seeded targets found, not the number
        // left active.
        if (!_atlasConfig.IsRipeConfigured)
        {
            return await ToggleSeededAnchorActivityAsync(progress, cancellationToken).ConfigureAwait(false);
        }

        var apiKey = _atlasConfig.ResolveRipeApiKey();
        // Configuration can report RIPE as configured and still resolve a blank key; that case
        // returns 0 without touching the database or reporting progress.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return 0;
        }

        var credentials = new RipeAtlasCredentials(apiKey);
        IReadOnlyList<RipeAtlasAnchorRecord> anchors;
        try
        {
            anchors = await _anchorClient.ListActiveAnchorsAsync(credentials, cancellationToken).ConfigureAwait(false);
        }
        catch (RipeAtlasMeasurementFailedException ex)
        {
            // Only this exception type becomes a logged 0; cancellation and any other exception
            // propagate to the caller.
            _logger.LogError("RIPE Atlas anchor sync failed: {Reason}.", ex.Message);
            return 0;
        }

        // The total is passed as null for an empty list, so an empty run reports no total rather
        // than a total of 0.
        await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
                progress,
                "geo_reference_sync_anchors",
                "Geo reference sync: RIPE anchors",
                0,
                anchors.Count > 0 ? anchors.Count : null,
                cancellationToken,
                unit: "anchors")
            .ConfigureAwait(false);

        // synced counts upserts only; processed counts every anchor, excluded ones included, so
        // progress positions track the full list.
        var synced = 0;
        var processed = 0;
        foreach (var anchor in anchors)
        {
            cancellationToken.ThrowIfCancellationRequested();
            processed++;
            // An excluded anchor skips the progress check below, so a report due at a multiple of
            // 10 is not sent; if the 10th anchor is excluded, the next report comes at the 20th.
            if (AtlasGeoReferenceAnycastExclusion.IsExcludedLandmark(anchor.Hostname, anchor.Ipv4, anchor.Asn))
            {
                continue;
            }

            // Upserts are awaited one at a time in list order.
            await _mutation.UpsertBootstrapLandmarkAsync(anchor, cancellationToken).ConfigureAwait(false);
            synced++;
            // With 25 anchors and none excluded, reports go out at 10 and 20 and none follows the
            // loop.
            if (processed % 10 == 0)
            {
                await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
                        progress,
                        "geo_reference_sync_anchors",
                        "Geo reference sync: RIPE anchors",
                        processed,
                        anchors.Count,
                        cancellationToken,
                        unit: "anchors",
                        counters: new Dictionary<string, int>
                        {
                            ["anchors_synced"] = synced,
                        })
                    .ConfigureAwait(false);
            }
        }

        // Excluded anchors are not counted in the returned value.
        return synced;
    }

    private async Task<int> ToggleSeededAnchorActivityAsync(ITaskCycleProgress? progress, CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Changes to IsActive below reach the database only because these entities are loaded
        // through this same context and saved from it.
        var ripeTargets = await db.AtlasGeoReferenceTargets
            .Where(x => x.SourceKind == AtlasGeoReferenceSourceKind.TriangulationBootstrap
                        && x.Hostname != null
                        && x.Hostname.Contains(".anchors.atlas.ripe.net"))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
                progress,
                "geo_reference_sync_anchors",
                "Geo reference sync: seeded anchors",
                0,
                ripeTargets.Count > 0 ? ripeTargets.Count : null,
                cancellationToken,
                unit: "anchors")
            .ConfigureAwait(false);

        var toggled = 0;
        foreach (var target in ripeTargets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            toggled++;
            // A target with only an IPv6 address stays active; a target with neither address is
            // deactivated.
            target.IsActive = !string.IsNullOrWhiteSpace(target.Ipv4) || !string.IsNullOrWhiteSpace(target.Ipv6);
        }

        // One save covers all targets; cancellation during the loop throws before this line, so
        // nothing is persisted.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return ripeTargets.Count;
    }

    /// <summary>
    /// Blocking wrapper for callers that cannot await.
    /// </summary>
    public int SyncAnchors(CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => SyncAnchorsAsync(cancellationToken));
}
