/*
 * Helpers for a background task that geolocates traceroute hops with RIPE Atlas measurements and
 * keeps agent measurement plans in step with each POP. The POP helpers resolve a POP from the task
 * payload, list the POP's agents, and rebuild or strip the triangulation entries in each agent's
 * persisted plan. The hop-geo helpers find or create the paired measurement row, save resume ids
 * into the task payload, and decide whether stored RTT samples or a recent result make a new RIPE
 * enqueue unnecessary. Other helpers end a task by completing it, deferring it for quota, or
 * failing it after one more try to keep probe samples. Some helpers open their own context from
 * the factory. Others change the caller's tracked entities and leave the save to a later
 * SaveChangesAsync on that same context.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Runs RIPE Atlas traceroute hop-geo triangulation as a background task.
/// </summary>
public sealed partial class AtlasGeoTriangulationOrchestrator : IAtlasGeoTriangulationOrchestrator
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly AtlasConfig _atlasConfig;
    private readonly IRipeAtlasMeasurementClient _measurementClient;
    private readonly IAtlasRipeProbeCatalogCache _probeCatalogCache;
    private readonly IAtlasTracerouteStoreService _tracerouteStore;
    private readonly IAtlasGeoReferenceMutationService _geoReferenceMutation;
    private readonly IAtlasTriangulationRttSampleStore _triangulationRttSampleStore;
    private readonly IAtlasTriangulationContributorBestRttService _contributorBestRtt;
    private readonly IAtlasHopDeviceClusterService _hopDeviceCluster;
    private readonly AtlasHopRefinementPlanOverlayStore _hopRefinementOverlay;
    private readonly IAtlasMeasurementPlanner _planner;
    private readonly IAtlasGeoTriangulationService _geoTriangulation;
    private readonly IAtlasPopRipeBootstrapService _popRipeBootstrap;
    private readonly ILogger<AtlasGeoTriangulationOrchestrator> _logger;
    /// <summary>
    /// Built in the constructor from this class's own dependencies, so the pipeline shares the same
    /// context factory, stores and logger.
    /// </summary>
    private readonly AtlasRipeHopGeoPipeline _hopGeoPipeline;

    /// <summary>
    /// Seven days, internal and static so other code in the assembly can read it;
    /// WasTriangulatedRecentlyAsync takes its cutoff as an argument instead of reading this field.
    /// </summary>
    internal static readonly TimeSpan TriangulationCooldown = TimeSpan.FromDays(7);

    /// <summary>Initializes a new instance of the <see cref="AtlasGeoTriangulationOrchestrator"/> class.</summary>
    public AtlasGeoTriangulationOrchestrator(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        AtlasConfig atlasConfig,
        IRipeAtlasMeasurementClient measurementClient,
        IAtlasRipeProbeCatalogCache probeCatalogCache,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasGeoReferenceMutationService geoReferenceMutation,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasHopRefinementPlanOverlayStore hopRefinementOverlay,
        IAtlasMeasurementPlanner planner,
        IAtlasGeoTriangulationService geoTriangulation,
        IAtlasPopRipeBootstrapService popRipeBootstrap,
        ILogger<AtlasGeoTriangulationOrchestrator> logger)
    {
        _dbFactory = dbFactory;
        _atlasConfig = atlasConfig;
        _measurementClient = measurementClient;
        _probeCatalogCache = probeCatalogCache;
        _tracerouteStore = tracerouteStore;
        _geoReferenceMutation = geoReferenceMutation;
        _triangulationRttSampleStore = triangulationRttSampleStore;
        _contributorBestRtt = contributorBestRtt;
        _hopDeviceCluster = hopDeviceCluster;
        _hopRefinementOverlay = hopRefinementOverlay;
        _planner = planner;
        _geoTriangulation = geoTriangulation;
        _popRipeBootstrap = popRipeBootstrap;
        _logger = logger;
        // The pipeline gets every dependency except the planner, the triangulation service and the
        // POP bootstrap service, which stay with this class.
        _hopGeoPipeline = new AtlasRipeHopGeoPipeline(
            _dbFactory,
            _atlasConfig,
            _measurementClient,
            _probeCatalogCache,
            _tracerouteStore,
            _geoReferenceMutation,
            _triangulationRttSampleStore,
            _contributorBestRtt,
            _hopDeviceCluster,
            _hopRefinementOverlay,
            _logger);
    }

    /// <summary>
    /// Rebuilds and saves the plan of each agent in the POP one at a time, passing true as the
    /// planner's flag. An empty POP id gives no agents, so nothing is written. A cancel between
    /// agents leaves earlier agents on their new plans and later ones unchanged.
    /// </summary>
    private async Task PersistTriangulationPlansForPopAsync(Guid popId, CancellationToken cancellationToken)
    {
        var agentIds = await ListAgentIdsForPopAsync(popId, cancellationToken).ConfigureAwait(false);
        foreach (var agentId in agentIds)
        {
            // Checked before each agent so a cancel stops the loop before the next build and
            // persist pair starts.
            cancellationToken.ThrowIfCancellationRequested();
            var plan = await _planner.BuildPlanForAgentPreservingPathTracesAsync(agentId, true, cancellationToken).ConfigureAwait(false);
            await _planner.PersistPlanAsync(agentId, plan, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Removes triangulation entries from the saved plan of every agent in the POP. Agents with no
    /// saved plan, or none to remove, are left as they are.
    /// </summary>
    private async Task StripTriangulationFromPopAgentsAsync(Guid popId, CancellationToken cancellationToken)
    {
        var agentIds = await ListAgentIdsForPopAsync(popId, cancellationToken).ConfigureAwait(false);
        foreach (var agentId in agentIds)
        {
            await StripTriangulationFromAgentPlanAsync(agentId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Loads the agent's saved plan and keeps only the entries the planner does not class as
    /// triangulation. If nothing was removed, it returns without writing. For example, a plan with
    /// 5 entries where 2 are triangulation is saved again as 3 entries with a recomputed hash. A
    /// plan with none keeps its count of 5 and is not written.
    /// </summary>
    private async Task StripTriangulationFromAgentPlanAsync(Guid agentId, CancellationToken cancellationToken)
    {
        var plan = await _planner.GetPersistedPlanAsync(agentId, cancellationToken).ConfigureAwait(false);
        if (plan is null)
        {
            return;
        }

        var entries = plan.Entries.Where(entry => !AtlasMeasurementPlanner.IsTriangulationEntry(entry)).ToList();
        if (entries.Count == plan.Entries.Count)
        {
            return;
        }

        await _planner.PersistPlanAsync(agentId, AtlasMeasurementPlanner.RecomputeHash(entries), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads distinct agent ids from the mesh profiles bound to the POP, with no tracking. Distinct
    /// collapses an agent that appears on several profile rows.
    /// </summary>
    private async Task<IReadOnlyList<Guid>> ListAgentIdsForPopAsync(Guid popId, CancellationToken cancellationToken)
    {
        // Guid.Empty returns at once without opening a context, so callers can pass an unresolved
        // POP id.
        if (popId == Guid.Empty)
        {
            return Array.Empty<Guid>();
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await db.AtlasAgentMeshProfiles
            .AsNoTracking()
            .Where(x => x.IdAtlasPop == popId)
            .Select(x => x.IdAgent)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the POP in this order: an explicit non-empty POP id in the payload, then the POP of
    /// the first mesh profile of the payload agent that has one, then Guid.Empty. The query
    /// projects a non-nullable Guid, so an agent with no such profile also yields Guid.Empty.
    /// </summary>
    private static async Task<Guid> ResolvePopIdAsync(
        AlreLioDbContext db,
        AtlasGeoTriangulateTaskPayload payload,
        CancellationToken cancellationToken)
    {
        if (payload.IdAtlasPop is { } popId && popId != Guid.Empty)
        {
            return popId;
        }

        return payload.IdAgent is { } resolvedAgentId && resolvedAgentId != Guid.Empty
            ? await db.AtlasAgentMeshProfiles
                .AsNoTracking()
                .Where(x => x.IdAgent == resolvedAgentId && x.IdAtlasPop != null)
                .Select(x => x.IdAtlasPop!.Value)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false)
            : Guid.Empty;
    }

    /// <summary>
    /// Moves the agent's POP from Pending to InProgress. It does nothing when the agent has no POP,
    /// the POP row is missing, or the POP has declared coordinates. It saves on the passed context,
    /// so any other pending changes the caller tracked there are saved as well.
    /// </summary>
    private static async Task MarkPopCollectingSamplesAsync(
        AlreLioDbContext db,
        Guid agentId,
        CancellationToken cancellationToken)
    {
        // Projects the nullable column so that no matching row gives null, which the next check
        // tells apart from a real id.
        var popId = await db.AtlasAgentMeshProfiles
            .AsNoTracking()
            .Where(x => x.IdAgent == agentId && x.IdAtlasPop != null)
            .Select(x => x.IdAtlasPop)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (popId is not { } id)
        {
            return;
        }

        var pop = await db.AtlasPops.FirstOrDefaultAsync(x => x.Id == id, cancellationToken).ConfigureAwait(false);
        if (pop is null || AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop))
        {
            return;
        }

        // Only a Pending status moves to InProgress. Any later status is kept.
        if (pop.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.Pending)
        {
            pop.GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.InProgress;
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the resume state for the hop-geo workflow. Msm ids stored in the payload win.
    /// Otherwise a positive MsmId on the measurement row becomes the refinement id; for example, no
    /// payload ids and MsmId 12345 give a resume with only RefinementMsmId 12345. Null means the
    /// workflow starts fresh.
    /// </summary>
    private static AtlasRipeHopGeoWorkflowResume? BuildWorkflowResume(
        AtlasGeoTriangulateTaskPayload payload,
        AtlasRipeMeasurementEntity measurement)
    {
        var resume = new AtlasRipeHopGeoWorkflowResume
        {
            DiscoveryMsmId = payload.DiscoveryMsmId,
            RefinementMsmId = payload.RefinementMsmId,
            Refinement2MsmId = payload.Refinement2MsmId,
            Refinement3MsmId = payload.Refinement3MsmId,
        };
        if (resume.HasAnyMsmId)
        {
            return resume;
        }

        if (measurement.MsmId is { } msmId && msmId > 0)
        {
            return new AtlasRipeHopGeoWorkflowResume { RefinementMsmId = msmId };
        }

        return null;
    }

    /// <summary>
    /// Returns true only when the task was completed here because the hop's geo write target
    /// already has a registered complete estimate. False tells the caller to go on with the
    /// workflow. A payload whose Trigger is exactly "operator" (ordinal, so case must match) never
    /// takes this shortcut.
    /// </summary>
    private async Task<bool> TryCompleteHopGeoTaskForRegisteredEstimateAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        AtlasGeoTriangulateTaskPayload payload,
        string targetIpv4,
        Guid? hopGeoId,
        CancellationToken cancellationToken)
    {
        if (string.Equals(payload.Trigger, "operator", StringComparison.Ordinal))
        {
            return false;
        }

        var workflowHop = await AtlasHopDeviceGeoRules.ResolveHopGeoRowAsync(db, targetIpv4, hopGeoId, cancellationToken)
            .ConfigureAwait(false);
        if (workflowHop is null)
        {
            return false;
        }

        var geoRow = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, workflowHop, cancellationToken)
            .ConfigureAwait(false);
        if (!AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(geoRow))
        {
            return false;
        }

        var utcNow = DateTime.UtcNow;
        // The status promotion and the dismissals below only change tracked entities. The
        // SaveChangesAsync that follows writes them before CompleteTaskAsync saves the task
        // itself.
        AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(workflowHop, geoRow, utcNow);
        await DismissInFlightHopGeoMeasurementsAsync(db, targetIpv4, workflowHop.Id, utcNow, cancellationToken)
            .ConfigureAwait(false);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // Completes the task with its current payload JSON, so any resume ids already saved in it
        // are kept.
        await CompleteTaskAsync(db, task, task.PayloadJson, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Marks every queued or polling paired hop-geo measurement for this target IP or hop row as
    /// Completed at utcNow. The query is tracked so the changes stick, but nothing is saved here;
    /// the caller must call SaveChangesAsync on the same context.
    /// </summary>
    private static async Task DismissInFlightHopGeoMeasurementsAsync(
        AlreLioDbContext db,
        string targetIpv4,
        Guid hopGeoId,
        DateTime utcNow,
        CancellationToken cancellationToken)
    {
        var inFlight = await db.AtlasRipeMeasurements
            .Where(x => x.DeletedAt == null
                && x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoPaired
                && (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued
                    || x.StatusKind == AtlasRipeMeasurementStatusKind.Polling)
                && (x.TargetIpv4 == targetIpv4 || x.IdAtlasTracerouteHopGeo == hopGeoId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var measurement in inFlight)
        {
            measurement.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
            measurement.CompletedAtUtc = utcNow;
        }
    }

    /// <summary>
    /// Returns the paired hop-geo measurement for the payload target, or null when the target is
    /// blank. It first tries the payload's measurement id, which is not filtered by status, so a
    /// completed or failed row can come back. Next it tries the newest queued or polling row
    /// matching the hop id or trimmed target. Failing both, it inserts a new Queued row.
    /// </summary>
    private async Task<AtlasRipeMeasurementEntity?> FindOrCreateInFlightMeasurementAsync(
        AlreLioDbContext db,
        AtlasGeoTriangulateTaskPayload payload,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(payload.TargetIpv4))
        {
            return null;
        }

        var targetIpv4 = payload.TargetIpv4.Trim();
        AtlasRipeMeasurementEntity? measurement = null;
        if (payload.IdAtlasRipeMeasurement.HasValue)
        {
            measurement = await db.AtlasRipeMeasurements.FirstOrDefaultAsync(
                    x => x.Id == payload.IdAtlasRipeMeasurement.Value
                        && x.DeletedAt == null
                        && x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoPaired,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Runs only when no measurement id was given or that id matched no live paired row.
        measurement ??= await db.AtlasRipeMeasurements
            .Where(x => x.DeletedAt == null
                && x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoPaired
                && (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued
                    || x.StatusKind == AtlasRipeMeasurementStatusKind.Polling)
                && ((payload.IdAtlasTracerouteHopGeo != null && x.IdAtlasTracerouteHopGeo == payload.IdAtlasTracerouteHopGeo)
                    || x.TargetIpv4 == targetIpv4))
            .OrderByDescending(x => x.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (measurement is not null)
        {
            return measurement;
        }

        var utcNow = DateTime.UtcNow;
        measurement = new AtlasRipeMeasurementEntity
        {
            Id = Guid.NewGuid(),
            PurposeKind = AtlasRipeMeasurementPurposeKind.HopGeoPaired,
            TargetIpv4 = targetIpv4,
            IdAtlasTracerouteHopGeo = payload.IdAtlasTracerouteHopGeo,
            IdAgent = payload.IdSourceAgent == Guid.Empty ? null : payload.IdSourceAgent,
            StatusKind = AtlasRipeMeasurementStatusKind.Queued,
            CreatedAtUtc = utcNow,
        };
        db.AtlasRipeMeasurements.Add(measurement);
        // Saved at once so the row exists for SaveWorkflowProgressAsync and the failure helpers,
        // which look the measurement up by id, some through a separate context.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return measurement;
    }

    /// <summary>
    /// Uses its own context, so progress is saved whatever state the caller's context is in. It
    /// writes the resume msm ids into the task payload, sets the measurement to Polling and stores
    /// the latest msm id. SubmittedAtUtc is set only the first time. If either the task or the
    /// measurement row is missing, it returns without saving anything.
    /// </summary>
    private async Task SaveWorkflowProgressAsync(
        Guid taskId,
        Guid measurementId,
        AtlasGeoTriangulateTaskPayload payload,
        AtlasRipeHopGeoWorkflowResume progress,
        CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var task = await db.Tasks.FirstOrDefaultAsync(x => x.Id == taskId, cancellationToken).ConfigureAwait(false);
        var measurement = await db.AtlasRipeMeasurements.FirstOrDefaultAsync(
            x => x.Id == measurementId,
            cancellationToken).ConfigureAwait(false);
        if (task is null || measurement is null)
        {
            return;
        }

        var recoveryPayload = payload.WithRipeRecovery(
            measurementId,
            progress.DiscoveryMsmId,
            progress.RefinementMsmId,
            progress.Refinement2MsmId,
            progress.Refinement3MsmId);
        task.PayloadJson = recoveryPayload.ToJson();
        measurement.StatusKind = AtlasRipeMeasurementStatusKind.Polling;
        measurement.SubmittedAtUtc ??= DateTime.UtcNow;
        measurement.MsmId = progress.LatestMsmId;

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the measurement Failed if it exists, then rebuilds the payload from only the target,
    /// hop id and agents. Measurement and msm ids are dropped, so the deferred run starts a new
    /// measurement instead of resuming. The task is deferred for the RIPE daily quota, and a single
    /// save writes both changes.
    /// </summary>
    private async Task RescheduleTaskForRipeDailyQuotaAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        Guid measurementId,
        AtlasGeoTriangulateTaskPayload payload,
        CancellationToken cancellationToken)
    {
        var measurement = await db.AtlasRipeMeasurements.FirstOrDefaultAsync(
            x => x.Id == measurementId,
            cancellationToken).ConfigureAwait(false);
        if (measurement is not null)
        {
            measurement.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
            measurement.CompletedAtUtc = DateTime.UtcNow;
        }

        task.PayloadJson = new AtlasGeoTriangulateTaskPayload
        {
            TargetIpv4 = payload.TargetIpv4,
            IdAtlasTracerouteHopGeo = payload.IdAtlasTracerouteHopGeo,
            IdSourceAgent = payload.IdSourceAgent,
            IdTargetAgent = payload.IdTargetAgent,
        }.ToJson();
        AlreLioTaskExecutionScheduling.DeferForRipeDailyQuota(task, DateTime.UtcNow, null);

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Before failing, it tries once more to keep probe RTT samples, logs the stage, marks the
    /// measurement Failed and sets the hop back to Pending. FailTaskAsync then saves all of this in
    /// one call.
    /// </summary>
    private async Task FailHopGeoTaskAfterPersistAttemptAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        AtlasRipeMeasurementEntity measurement,
        AtlasGeoTriangulateTaskPayload payload,
        string errorMessage,
        HopGeoFailureStage failureStage,
        AtlasRipeTriangulationSamplePersistence.PersistHopProbeSamplesResult priorPersistResult,
        Exception? exception,
        CancellationToken cancellationToken)
    {
        // Reads the payload stored on the task, not the argument; SaveWorkflowProgressAsync may
        // have written resume msm ids there.
        var taskPayload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
        var apiKey = _atlasConfig.RipeApiKey?.Trim();
        var persistResult = priorPersistResult;

        // The retry runs only when the earlier attempt inserted no rows and an API key is set. A
        // blank or whitespace key skips it.
        if (persistResult.ClickHouseRowsInserted == 0
            && !string.IsNullOrWhiteSpace(apiKey))
        {
            persistResult = await AtlasRipeTriangulationSamplePersistence.TryPersistHopProbeSamplesFromWorkflowMsmsAsync(
                    _measurementClient,
                    new RipeAtlasCredentials(apiKey),
                    db,
                    _geoReferenceMutation,
                    _triangulationRttSampleStore,
                    _contributorBestRtt,
                    _probeCatalogCache,
                    taskPayload,
                    measurement.Id,
                    _logger,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Two log forms: the row count is reported only when samples were kept, so the warning
        // shows that partial data survived the failure.
        if (persistResult.ClickHouseRowsInserted > 0)
        {
            _logger.LogWarning(
                exception,
                "RIPE hop geo task {TaskId} failed for target {TargetIpv4} during {FailureStage} after saving {RowCount} probe RTT rows: {Reason}.",
                task.Id,
                payload.TargetIpv4,
                FormatHopGeoFailureStage(failureStage),
                persistResult.ClickHouseRowsInserted,
                errorMessage);
        }
        else
        {
            _logger.LogWarning(
                exception,
                "RIPE Atlas hop geo task {TaskId} failed for target {TargetIpv4} during {FailureStage}: {Reason}.",
                task.Id,
                payload.TargetIpv4,
                FormatHopGeoFailureStage(failureStage),
                errorMessage);
        }

        measurement.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
        measurement.CompletedAtUtc = DateTime.UtcNow;
        if (payload.IdAtlasTracerouteHopGeo.HasValue)
        {
            var failedHop = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.Id == payload.IdAtlasTracerouteHopGeo.Value, cancellationToken)
                .ConfigureAwait(false);
            if (failedHop is not null)
            {
                // Pending lets the hop be picked up for refinement again instead of staying in an
                // in-progress state after the failure.
                failedHop.RefinementStatusKind = AtlasHopRefinementStatusKind.Pending;
            }
        }

        await FailTaskAsync(db, task, errorMessage, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fails the task alone if the measurement row is gone. Otherwise it uses the full failure path
    /// with the Workflow stage, no exception, and an empty prior persist result.
    /// </summary>
    private async Task FailMeasurementAndTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        Guid measurementId,
        AtlasGeoTriangulateTaskPayload payload,
        string errorMessage,
        CancellationToken cancellationToken)
    {
        var measurement = await db.AtlasRipeMeasurements.FirstOrDefaultAsync(
            x => x.Id == measurementId,
            cancellationToken).ConfigureAwait(false);
        if (measurement is null)
        {
            await FailTaskAsync(db, task, errorMessage, cancellationToken).ConfigureAwait(false);
            return;
        }

        await FailHopGeoTaskAfterPersistAttemptAsync(
                db,
                task,
                measurement,
                payload,
                errorMessage,
                HopGeoFailureStage.Workflow,
                AtlasRipeTriangulationSamplePersistence.PersistHopProbeSamplesResult.Empty,
                null,
                cancellationToken)
            .ConfigureAwait(false);
    }

    internal static async Task<HashSet<string>> ListAgentPublicIpv4Async(
        AlreLioDbContext db,
        CancellationToken cancellationToken)
    {
        var rows = await db.AtlasAgentNetworkInventories
            .AsNoTracking()
            .Select(x => new
            {
                x.PublicEgressIpv4,
                x.PrimaryPublicIpv4,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var ips = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (!string.IsNullOrWhiteSpace(row.PublicEgressIpv4))
            {
                ips.Add(row.PublicEgressIpv4.Trim());
            }

            if (!string.IsNullOrWhiteSpace(row.PrimaryPublicIpv4))
            {
                ips.Add(row.PrimaryPublicIpv4.Trim());
            }
        }

        return ips;
    }

    /// <summary>
    /// Maps each public routable hop with a positive RTT, keyed by its measurement hop IP, to that
    /// hop's RTT paired with the path endpoint RTT. If several hops resolve to one measurement IP,
    /// the last hop in the list overwrites the earlier ones. The context is opened only after the
    /// early exits.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, AtlasHopGeoPopRttPathAnchors.HopTraceRttContext>>
        BuildTraceRttByMeasurementHopIpAsync(
            Guid sourceAgentId,
            Guid? targetAgentId,
            IReadOnlyList<AtlasTracerouteHopItem>? tracerouteHops,
            CancellationToken cancellationToken)
    {
        if (tracerouteHops is null || tracerouteHops.Count <= 0)
        {
            return new Dictionary<string, AtlasHopGeoPopRttPathAnchors.HopTraceRttContext>();
        }

        var pathEndpointRttMs = AtlasHopGeoPopRttPathAnchors.ResolvePathEndpointRttMs(tracerouteHops);
        // The pattern is true when the endpoint RTT is null or not above zero; without a positive
        // endpoint there is nothing to anchor a hop against.
        if (pathEndpointRttMs is not > 0d)
        {
            return new Dictionary<string, AtlasHopGeoPopRttPathAnchors.HopTraceRttContext>();
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var map = new Dictionary<string, AtlasHopGeoPopRttPathAnchors.HopTraceRttContext>(StringComparer.Ordinal);
        foreach (var hop in tracerouteHops)
        {
            if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(hop.HopIp))
            {
                continue;
            }

            if (hop.RttMs is > 0d)
            {
                var measurementHopIp = await _hopDeviceCluster.ResolveMeasurementHopIpAsync(db, hop.HopIp, cancellationToken)
                    .ConfigureAwait(false);
                // For example, a hop at 12.5 ms on a path whose endpoint RTT is 40 ms is stored as
                // (12.5, 40).
                map[measurementHopIp] = new AtlasHopGeoPopRttPathAnchors.HopTraceRttContext(
                    hop.RttMs.Value,
                    pathEndpointRttMs.Value);
            }
        }

        return map;
    }

    /// <summary>
    /// True means the RIPE enqueue can be skipped because stored samples or an existing estimate
    /// are enough; false means a measurement is needed. Status promotions here only change tracked
    /// entities, and this method makes no SaveChangesAsync call of its own. The caller's save
    /// writes them.
    /// </summary>
    private async Task<bool> TrySkipRipeEnqueueUsingStoredSamplesAsync(
        AlreLioDbContext db,
        AtlasTracerouteHopGeoEntity hop,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        DateTime utcNow,
        AtlasHopGeoPopRttPathAnchors.HopTraceRttContext? popRttTraceContext,
        CancellationToken cancellationToken)
    {
        if (AtlasHopGeoRetriangulationRules.BlocksStoredSampleMeshShortcut(hop))
        {
            return false;
        }

        var geoRow = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken).ConfigureAwait(false);
        if (await AtlasHopDeviceGeoRules.ShouldSkipStoredSampleRipeEnqueueAsync(
                db,
                _contributorBestRtt,
                geoRow,
                hop.HopIp,
                _atlasConfig,
                cancellationToken)
            .ConfigureAwait(false))
        {
            // The POP band check runs only when a trace context, both stored coordinates and the
            // RTT physics setting are all present. If any is missing, the stored-sample skip is
            // accepted as it is.
            if (popRttTraceContext is not null
                && geoRow.Latitude is { } ripeHopLat
                && geoRow.Longitude is { } ripeHopLon
                && _atlasConfig.RipeHopGeoRttPhysicsEnabled)
            {
                var violatesPopBand = await AtlasHopGeoPopRttPathAnchors.StoredEstimateViolatesPopAnchorsAsync(
                        db,
                        ripeHopLat,
                        ripeHopLon,
                        sourceAgentId,
                        targetAgentId,
                        popRttTraceContext,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (violatesPopBand)
                {
                    // A stored estimate outside the POP RTT band is not trusted: the hop is
                    // promoted to refinement and a fresh measurement is requested.
                    AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(
                        hop,
                        geoRow,
                        utcNow);
                    return false;
                }
            }

            return true;
        }

        // Tries to refine the hop from samples already stored. Its flags are checked in order: the
        // POP band and the probe RTT spread each force a RIPE run, and too few samples also does.
        var storedRefinement = await AtlasHopGeoClickHouseTriangulationRefinement.TryApplyStoredSampleRefinementAsync(
                db,
                _contributorBestRtt,
                _tracerouteStore,
                _hopDeviceCluster,
                hop,
                _atlasConfig,
                sourceAgentId,
                targetAgentId,
                utcNow,
                cancellationToken,
                popRttTraceContext,
                _logger)
            .ConfigureAwait(false);

        if (storedRefinement.BlockedByPopRttBand)
        {
            _logger.LogInformation(
                "Atlas hop geo RIPE enqueue required for {HopIp}: stored triangulation estimate violates POP RTT band.",
                hop.HopIp);
            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(hop, geoRow, utcNow);
            return false;
        }

        if (storedRefinement.BlockedByBestProbeRttSpread)
        {
            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(hop, geoRow, utcNow);
            return false;
        }

        if (!storedRefinement.HasSufficientSamples)
        {
            return false;
        }

        // Refinement was not applied. The enqueue is skipped only when the hop needs no
        // retriangulation and a re-read geo row shows a registered complete estimate.
        if (!storedRefinement.Applied)
        {
            if (AtlasHopGeoRetriangulationRules.NeedsRetriangulation(hop))
            {
                return false;
            }

            geoRow = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
                .ConfigureAwait(false);
            if (AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(geoRow))
            {
                return true;
            }

            return false;
        }

        // The write target is resolved again so the checks below read the state the stored-sample
        // refinement just wrote.
        geoRow = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
            .ConfigureAwait(false);
        // Only logs; the skip holds whether or not the estimate is stable or complete.
        if (!AtlasHopDeviceGeoRules.HasStableCompleteMeshRttEstimate(geoRow)
            && geoRow.RefinementStatusKind != AtlasHopRefinementStatusKind.Complete)
        {
            _logger.LogInformation(
                "Atlas hop geo RIPE enqueue skipped for {HopIp}: stored mesh RTT cluster is sufficient for refinement.",
                hop.HopIp);
        }

        return true;
    }

    /// <summary>
    /// True when the canonical hop row exists and is InProgress or Complete, so an alias does not
    /// start its own RIPE run. A missing row returns false.
    /// </summary>
    private static async Task<bool> ShouldSkipAliasRipeEnqueueAsync(
        AlreLioDbContext db,
        string canonicalHopIp,
        CancellationToken cancellationToken)
    {
        var row = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.HopIp == canonicalHopIp, cancellationToken)
            .ConfigureAwait(false);
        if (row is null)
        {
            return false;
        }

        return row.RefinementStatusKind is AtlasHopRefinementStatusKind.InProgress
            or AtlasHopRefinementStatusKind.Complete;
    }

    /// <summary>
    /// A retriangulation need overrides the cooldown. A Complete hop resolved at or after the
    /// cutoff counts as recent. Otherwise, recent means a registered complete estimate plus a
    /// completed paired measurement for the IP finished at or after the cutoff. For example, with a
    /// cutoff 7 days back, a Complete hop resolved 3 days ago returns true; one resolved 10 days
    /// ago falls through to the measurement check.
    /// </summary>
    private static async Task<bool> WasTriangulatedRecentlyAsync(
        AlreLioDbContext db,
        string hopIp,
        DateTime cooldownCutoff,
        CancellationToken cancellationToken)
    {
        var hop = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.HopIp == hopIp, cancellationToken)
            .ConfigureAwait(false);
        if (hop is null)
        {
            return false;
        }

        if (AtlasHopGeoRetriangulationRules.NeedsRetriangulation(hop))
        {
            return false;
        }

        if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete
            && hop.ResolvedAtUtc is { } resolvedAt && resolvedAt >= cooldownCutoff)
        {
            return true;
        }

        if (!AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(hop))
        {
            return false;
        }

        return await db.AtlasRipeMeasurements
            .AsNoTracking()
            .AnyAsync(
                x => x.TargetIpv4 == hopIp
                    && x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoPaired
                    && x.StatusKind == AtlasRipeMeasurementStatusKind.Completed
                    && x.CompletedAtUtc != null
                    && x.CompletedAtUtc >= cooldownCutoff,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Looks for an open "atlas.geo.triangulate" task whose payload TargetIpv4 equals the hop IP
    /// exactly. A stored target with extra whitespace would not match.
    /// </summary>
    private static Task<bool> HasOpenTaskForIpv4Async(
        AlreLioDbContext db,
        string hopIp,
        CancellationToken cancellationToken)
    {
        return AlreLioOpenTaskLookup.HasOpenTaskAsync<AtlasGeoTriangulateTaskPayload>(
            db,
            "atlas.geo.triangulate",
            payload => payload.TargetIpv4 == hopIp,
            AtlasGeoTriangulateTaskPayload.Deserialize,
            cancellationToken);
    }

    /// <summary>
    /// Turns the stage into a lowercase log token; any value not listed is logged as "workflow".
    /// </summary>
    private static string FormatHopGeoFailureStage(HopGeoFailureStage failureStage)
    {
        return failureStage switch
        {
            HopGeoFailureStage.Workflow => "workflow",
            HopGeoFailureStage.Persist => "persist",
            HopGeoFailureStage.Refine => "refine",
            HopGeoFailureStage.PathContext => "path_context",
            HopGeoFailureStage.CatalogueSave => "catalogue_save",
            _ => "workflow",
        };
    }

    /// <summary>
    /// Overwrites the payload, clears any earlier error and saves. The save also writes any other
    /// changes pending on the caller's context.
    /// </summary>
    private static async Task CompleteTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string payloadJson,
        CancellationToken cancellationToken)
    {
        task.PayloadJson = payloadJson;
        task.Status = AlreLioTaskStatus.Completed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = null;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stores the sanitized error text. The save also writes the measurement and hop changes the
    /// failure helpers made on the same context.
    /// </summary>
    private static async Task FailTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string errorMessage,
        CancellationToken cancellationToken)
    {
        task.Status = AlreLioTaskStatus.Failed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = ManagementApiErrors.SanitizeTaskError(errorMessage);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The step a hop-geo task was in when it failed, used only to label the failure log.
    /// </summary>
    private enum HopGeoFailureStage
    {
        Workflow,
        Persist,
        Refine,
        PathContext,
        CatalogueSave,
    }
}
