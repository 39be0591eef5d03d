/*
 * Finds hop geolocation rows that have been stuck in progress for longer than a configured number
 * of minutes and tries to move each one forward. RunScheduledRecoveryAsync reads the oldest
 * candidates and skips non-public or forbidden-landmark hops. It classifies the hop's
 * triangulation tasks, optionally releases a stale task, and then hands the hop to
 * TryRecoverHopAsync until batchSize hops have recovered. TryRecoverHopAsync tries its steps in a
 * fixed order and stops at the first one that reports success. Each unit of work opens its own
 * context from the factory, and the per-outcome counters are updated through callbacks.
 */
using AlreLio.Atlas.Seed;
using AlreLio.Data;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Periodic recovery for hops stuck in <see cref="AtlasHopRefinementStatusKind.InProgress"/>.
/// </summary>
public sealed class AtlasHopGeoRefinementSanityService : IAtlasHopGeoRefinementSanityService
{
    /// <summary>
    /// Result of inspecting one hop's triangulation tasks. The caller skips FreshOpenTask and
    /// NotEligible, releases the task first for StaleOpenTask when release is enabled, and handles
    /// NoOpenTask and FailedOnly the same way.
    /// </summary>
    internal enum HopGeoTaskSanityEligibility
    {
        NotEligible = 0,
        FreshOpenTask = 1,
        NoOpenTask = 2,
        FailedOnly = 3,
        StaleOpenTask = 4
    }

    /// <summary>
    /// Creates a new context for each unit of work. The main loop's context serves the candidate
    /// read and the eligibility queries, while TryRecoverHopAsync and its verification step each
    /// open their own.
    /// </summary>
    private IDbContextFactory<AlreLioDbContext> dbFactory;

    private IAtlasTriangulationContributorBestRttService contributorBestRtt;

    private IAtlasTracerouteStoreService tracerouteStore;

    private IAtlasHopDeviceClusterService hopDeviceCluster;

    private IAtlasGeoTriangulationTaskService geoTriangulationTasks;

    private IAtlasHopRefinementPlanner hopRefinementPlanner;

    private IAtlasMeasurementPlanner measurementPlanner;

    /// <summary>
    /// Consulted before enqueueing a RIPE recovery measurement, so that no measurement is enqueued
    /// for a hop the overlay reports as active.
    /// </summary>
    private AtlasHopRefinementPlanOverlayStore hopRefinementOverlay;

    private AtlasConfig atlasConfig;

    private ILogger<AtlasHopGeoRefinementSanityService> logger;

    public AtlasHopGeoRefinementSanityService(IDbContextFactory<AlreLioDbContext> dbFactory, IAtlasTriangulationContributorBestRttService contributorBestRtt, IAtlasTracerouteStoreService tracerouteStore, IAtlasHopDeviceClusterService hopDeviceCluster, IAtlasGeoTriangulationTaskService geoTriangulationTasks, IAtlasHopRefinementPlanner hopRefinementPlanner, IAtlasMeasurementPlanner measurementPlanner, AtlasHopRefinementPlanOverlayStore hopRefinementOverlay, AtlasConfig atlasConfig, ILogger<AtlasHopGeoRefinementSanityService> logger)
    {
        this.dbFactory = dbFactory;
        this.contributorBestRtt = contributorBestRtt;
        this.tracerouteStore = tracerouteStore;
        this.hopDeviceCluster = hopDeviceCluster;
        this.geoTriangulationTasks = geoTriangulationTasks;
        this.hopRefinementPlanner = hopRefinementPlanner;
        this.measurementPlanner = measurementPlanner;
        this.hopRefinementOverlay = hopRefinementOverlay;
        this.atlasConfig = atlasConfig;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task<int> RunScheduledRecoveryAsync(CancellationToken cancellationToken = default)
    {
        // Returns the number of hops recovered. It returns 0 without opening a database context
        // when RIPE is not configured or the sanity feature is switched off.
        if (IsEnabled() == false) {
            return 0;
        }

        var batchSize = atlasConfig.HopGeoRefinementSanityBatchSize;

        // A batch size of zero or less turns the run into a no-op.
        if (batchSize <= 0) {
            return 0;
        }

        // Example: with 30 minutes configured and a run at 12:00 UTC, the cutoff is 11:30. Only
        // hops with UpdatedAtUtc at or before 11:30 become candidates, and the same cutoff later
        // decides whether an open task counts as stale.
        var staleAfter = TimeSpan.FromMinutes(atlasConfig.HopGeoRefinementSanityStaleAfterMinutes);
        var staleCutoff = DateTime.UtcNow - staleAfter;

        using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // Rows are read oldest first, up to twice the batch size. With a batch size of 10, up to
        // 20 rows are read, so candidates skipped below still leave room to reach 10 recoveries.
        var candidates = await db.AtlasTracerouteHopGeos
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress)
            .Where(x => x.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
            .Where(x => x.UpdatedAtUtc <= staleCutoff)
            .OrderBy(x => x.UpdatedAtUtc)
            .Take(batchSize * 2)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var recovered = 0;
        var finalized = 0;
        var promoted = 0;
        var enqueued = 0;
        var meshRefreshed = 0;
        var releasedTasks = 0;

        foreach (var candidate in candidates) {
            // Only successful recoveries count toward the limit; skipped or unrecovered candidates
            // do not.
            if (recovered >= batchSize) {
                break;
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Only public, routable IPv4 hops are processed.
            if (AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(candidate.HopIp) == false) {
                continue;
            }

            if (AtlasGeoReferenceForbiddenLandmarkPolicy.IsForbiddenLandmark(
                    candidate.Hostname,
                    candidate.HopIp,
                    candidate.Asn)) {
                continue;
            }

            var eligibility = await EvaluateHopGeoTaskEligibilityAsync(
                    db,
                    candidate.HopIp,
                    staleCutoff,
                    cancellationToken)
                .ConfigureAwait(false);

            // A hop whose task was opened after the cutoff is left for that task to finish.
            if (eligibility is HopGeoTaskSanityEligibility.FreshOpenTask or
                HopGeoTaskSanityEligibility.NotEligible) {
                continue;
            }

            // When stale release is disabled, the hop goes on to recovery with its stale task
            // still open. When a release attempt returns false, the hop is skipped. A successful
            // release is counted even if the recovery that follows fails.
            if (eligibility == HopGeoTaskSanityEligibility.StaleOpenTask &&
                atlasConfig.HopGeoRefinementSanityStaleTaskReleaseEnabled) {
                if (await geoTriangulationTasks
                        .TryReleaseStaleHopGeoTaskAsync(candidate.HopIp, staleAfter, cancellationToken)
                        .ConfigureAwait(false) == false) {
                    continue;
                }

                releasedTasks++;
            }

            // Which counter the callbacks increment depends on the path that succeeds inside
            // TryRecoverHopAsync.
            if (await TryRecoverHopAsync(
                    candidate.HopIp,
                    cancellationToken,
                    () => finalized++,
                    () => promoted++,
                    () => enqueued++,
                    () => meshRefreshed++)
                .ConfigureAwait(false)) {
                recovered++;
            }
        }

        // Logs only when the run recovered a hop or released a task.
        if (recovered > 0 || releasedTasks > 0) {
            logger.LogInformation(
                "Atlas hop geo sanity: recovered {Count} stale in_progress hop(s) (finalized {Finalized}, promoted {Promoted}, enqueued {Enqueued}, mesh refresh {MeshRefresh}, released tasks {ReleasedTasks}).",
                recovered,
                finalized,
                promoted,
                enqueued,
                meshRefreshed,
                releasedTasks);
        }

        return recovered;
    }

    /// <summary>
    /// Loads every open triangulate task, without filtering by hop in the query, then deserializes
    /// each payload in memory and matches hop targets by ordinal IP equality. A fresh match
    /// outranks a stale one, so one fresh task yields FreshOpenTask even when other matching tasks
    /// are stale.
    /// </summary>
    internal static async Task<HopGeoTaskSanityEligibility> EvaluateHopGeoTaskEligibilityAsync(
        AlreLioDbContext db,
        string hopIp,
        DateTime staleCutoff,
        CancellationToken cancellationToken)
    {
        var openTasks = await AlreLioOpenTaskLookup
            .OpenTasks(db.Tasks.AsNoTracking(), "atlas.geo.triangulate")
            .Select(t => new
            {
                t.Status,
                t.PayloadJson,
                t.CreatedAt,
                t.StartedAt
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var hasActiveHopOpen = false;
        var hasFreshHopOpen = false;
        var hasStaleHopOpen = false;

        foreach (var task in openTasks) {
            AtlasGeoTriangulateTaskPayload payload;

            // A payload that fails to deserialize is skipped rather than failing the whole
            // evaluation.
            try {
                payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
            } catch {
                continue;
            }

            if (payload.IsHopTarget == false ||
                string.Equals(payload.TargetIpv4, hopIp, StringComparison.Ordinal) == false) {
                continue;
            }

            hasActiveHopOpen = true;

            // A running task is aged from StartedAt, falling back to CreatedAt when StartedAt is
            // null; a pending task is aged from CreatedAt. Example: a task created at 11:00 and
            // started at 11:40, checked against an 11:30 cutoff, counts as fresh.
            var openedAt = task.Status == AlreLioTaskStatus.Running
                ? task.StartedAt ?? task.CreatedAt
                : task.CreatedAt;

            if (openedAt > staleCutoff) {
                hasFreshHopOpen = true;
            } else {
                hasStaleHopOpen = true;
            }
        }

        if (hasFreshHopOpen) {
            return HopGeoTaskSanityEligibility.FreshOpenTask;
        }

        if (hasStaleHopOpen) {
            return HopGeoTaskSanityEligibility.StaleOpenTask;
        }

        if (hasActiveHopOpen) {
            return HopGeoTaskSanityEligibility.NotEligible;
        }

        // With no matching open task, recent task history decides between FailedOnly and
        // NoOpenTask.
        var hasFailedOnly = await HasFailedOnlyHopGeoTaskAsync(db, hopIp, cancellationToken)
            .ConfigureAwait(false);

        return hasFailedOnly
            ? HopGeoTaskSanityEligibility.FailedOnly
            : HopGeoTaskSanityEligibility.NoOpenTask;
    }

    /// <summary>
    /// Reloads the hop in its own context and returns false if the row is missing or no longer in
    /// progress, for instance when it changed after the candidate read. Otherwise it tries each
    /// recovery step in turn, saving and returning true at the first step that succeeds.
    /// </summary>
    private async Task<bool> TryRecoverHopAsync(
        string hopIp,
        CancellationToken cancellationToken,
        Action onFinalized,
        Action onPromoted,
        Action onEnqueued,
        Action onMeshRefreshed)
    {
        // Backfills contributor best-RTT data for this single hop from ClickHouse before the hop
        // row is loaded.
        await contributorBestRtt.BackfillHopTargetsFromClickHouseAsync(new[] { hopIp }, cancellationToken)
            .ConfigureAwait(false);

        using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var hop = await db.AtlasTracerouteHopGeos
            .FirstOrDefaultAsync(x => x.HopIp == hopIp, cancellationToken)
            .ConfigureAwait(false);

        if (hop == null || hop.RefinementStatusKind != AtlasHopRefinementStatusKind.InProgress) {
            return false;
        }

        var now = DateTime.UtcNow;
        var changed = false;

        // This path invokes none of the counter callbacks, so the hop adds to the caller's
        // recovered total but to none of the per-outcome counts.
        if (await AtlasHopGeoRefinementRecovery.TryCompleteFromRegisteredEstimateAsync(
                db,
                hop,
                now,
                cancellationToken)
            .ConfigureAwait(false)) {
            changed = true;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            logger.LogInformation(
                "Atlas hop geo sanity: completed hop {HopIp} from registered estimate.",
                hopIp);
            return true;
        }

        if (await AtlasHopGeoRefinementRecovery.TryPromoteHopAfterRipeCoordinateApplyAsync(
                db,
                hop,
                now,
                cancellationToken)
            .ConfigureAwait(false)) {
            onPromoted();
            changed = true;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            logger.LogInformation(
                "Atlas hop geo sanity: promoted hop {HopIp} after RIPE coordinate apply.",
                hopIp);
            return true;
        }

        if (await AtlasHopGeoRefinementRecovery.TryFinalizeMeshForHopAsync(
                db,
                contributorBestRtt,
                tracerouteStore,
                hopDeviceCluster,
                hop,
                atlasConfig,
                now,
                logger,
                cancellationToken)
            .ConfigureAwait(false)) {
            onFinalized();
            changed = true;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            logger.LogInformation(
                "Atlas hop geo sanity: finalized hop {HopIp} from stored mesh samples.",
                hopIp);
            return true;
        }

        if (changed) {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // Enqueues a measurement only while the hop is still in progress and not active in the
        // overlay. A false result from the enqueue call falls through to the mesh refresh below.
        if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress &&
            hopRefinementOverlay.IsActiveHop(hopIp) == false &&
            await geoTriangulationTasks
                .EnqueueSanityRecoveryHopMeasurementAsync(hopIp, cancellationToken)
                .ConfigureAwait(false)) {
            onEnqueued();
            logger.LogInformation(
                "Atlas hop geo sanity: enqueued RIPE recovery for hop {HopIp}.",
                hopIp);
            return true;
        }

        if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress) {
            // Receives the factory instead of this context, so any status change it makes is not
            // reflected on the tracked hop entity here; hence the separate re-read below.
            await AtlasHopGeoRefinementRecovery.RegisterMeshProbesForHopIpsAsync(
                    dbFactory,
                    hopRefinementPlanner,
                    measurementPlanner,
                    geoTriangulationTasks,
                    new[] { hopIp },
                    cancellationToken)
                .ConfigureAwait(false);

            // Counts as a mesh refresh even when the verification that follows finds the hop still
            // in progress.
            onMeshRefreshed();
            logger.LogInformation(
                "Atlas hop geo sanity: refreshed mesh refinement for hop {HopIp}.",
                hopIp);

            // Reads the status in a fresh, non-tracking context. The hop counts as recovered only
            // when its status has left InProgress.
            using var verify = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var kind = await verify.AtlasTracerouteHopGeos
                .AsNoTracking()
                .Where(x => x.HopIp == hopIp)
                .Select(x => x.RefinementStatusKind)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            return kind != AtlasHopRefinementStatusKind.InProgress;
        }

        return changed;
    }

    /// <summary>
    /// Looks at the 50 most recent triangulate tasks whose payload text contains the hop target
    /// kind, then confirms each match by deserializing it. Returns false when no task targets this
    /// hop or when any matching task is Pending or Running; otherwise returns true if at least one
    /// matching task Failed. Example: matches that are Completed and Failed give true; a single
    /// Completed match gives false.
    /// </summary>
    private static async Task<bool> HasFailedOnlyHopGeoTaskAsync(
        AlreLioDbContext db,
        string hopIp,
        CancellationToken cancellationToken)
    {
        var tasks = await db.Tasks
            .AsNoTracking()
            .Where(t => t.TaskType == "atlas.geo.triangulate")
            .Where(t => t.PayloadJson.Contains("\"TargetKind\":\"traceroute_hop\""))
            .OrderByDescending(t => t.CreatedAt)
            .Select(t => new
            {
                t.Status,
                t.PayloadJson
            })
            .Take(50)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var hasHopTask = false;

        foreach (var task in tasks) {
            try {
                var payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);

                if (payload.IsHopTarget &&
                    string.Equals(payload.TargetIpv4, hopIp, StringComparison.Ordinal)) {
                    hasHopTask = true;

                    if (task.Status is AlreLioTaskStatus.Pending or AlreLioTaskStatus.Running) {
                        return false;
                    }
                }
            } catch {
                // Ignore malformed payloads.
            }
        }

        if (hasHopTask == false) {
            return false;
        }

        // Reached only when every matching task is in a state other than Pending or Running.
        return tasks.Any(task => {
            try {
                var payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);

                return payload.IsHopTarget &&
                       string.Equals(payload.TargetIpv4, hopIp, StringComparison.Ordinal) &&
                       task.Status == AlreLioTaskStatus.Failed;
            } catch {
                return false;
            }
        });
    }

    /// <summary>
    /// Both RIPE configuration and the sanity flag must be set.
    /// </summary>
    private bool IsEnabled()
    {
        return atlasConfig.IsRipeConfigured && atlasConfig.HopGeoRefinementSanityEnabled;
    }

    /// <summary>
    /// Synchronous entry point that runs the async recovery through SyncOverAsync.Run and returns
    /// its recovered count.
    /// </summary>
    public int RunScheduledRecovery(CancellationToken cancellationToken = default)
    {
        return AlreLio.Shared.Hosting.SyncOverAsync.Run(() => this.RunScheduledRecoveryAsync(cancellationToken));
    }
}
