/*
 * Schedules, resets and drives the triangulation tasks that locate POPs without declared
 * coordinates, and decides whether a traceroute hop still needs a RIPE enqueue. Due or
 * startup-eligible POPs are mapped to an agent and queued through EnqueueTriangulationTaskAsync; a
 * conflict exception means an open task for that POP already exists and is treated as a no-op.
 * Running POP tasks are executed oldest first through the orchestrator. Most entry points open
 * their own DbContext from the factory. The hop helpers combine stored samples, refinement results
 * and RTT checks into one enqueue-or-skip answer.
 */
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Globalization;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Queues alrelio task records for POP geolocation triangulation.
/// </summary>
public sealed partial class AtlasGeoTriangulationTaskService : IAtlasGeoTriangulationTaskService
{
   /// <summary>
   /// Executes all running POP triangulation tasks, oldest first.
   /// </summary>
   private async Task<int> TryAdvanceRunningPopTriangulationTasksAsync(CancellationToken cancellationToken)
   {
      // Task selection is textual: a task counts as a POP target only when its payload JSON
      // contains the exact compact fragment, so spacing in the serialized payload changes the
      // match. Ordering by StartedAt, falling back to CreatedAt, runs the longest-running tasks
      // first.
      await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
      List<Guid> runningIds = await db.Tasks.AsNoTracking()
        .Where(t =>
           t.TaskType == "atlas.geo.triangulate" &&
           t.Status == AlreLioTaskStatus.Running &&
           t.PayloadJson.Contains("\"TargetKind\":\"pop\""))
        .OrderBy(t => t.StartedAt ?? t.CreatedAt)
        .Select(t => t.Id)
        .ToListAsync(cancellationToken)
        .ConfigureAwait(false);

      if (runningIds.Count == 0)
      {
         return 0;
      }

      // Tasks run one after another. Cancellation is checked between tasks, so a task that has
      // started is not abandoned by this loop.
      foreach (Guid runningId in runningIds)
      {
         cancellationToken.ThrowIfCancellationRequested();
         await ExecuteClaimedTaskAsync(runningId, cancellationToken).ConfigureAwait(false);
      }

      // Counts the tasks found, not those that succeeded; any exception from the orchestrator
      // stops the loop and propagates.
      return runningIds.Count;
   }

   private Task ExecuteClaimedTaskAsync(Guid taskId, CancellationToken cancellationToken)
   {
      return _orchestrator.ExecuteAsync(taskId, cancellationToken);
   }

   /// <summary>
   /// True when the stored samples for this hop make a RIPE enqueue unnecessary.
   /// </summary>
   private async Task<bool> TrySkipRipeEnqueueUsingStoredSamplesAsync(
      AlreLioDbContext db,
      AtlasTracerouteHopGeoEntity hop,
      Guid? sourceAgentId,
      Guid? targetAgentId,
      DateTime utcNow,
      AtlasHopGeoPopRttPathAnchors.HopTraceRttContext? popRttTraceContext = null,
      CancellationToken cancellationToken = default)
   {
      // Hops that the retriangulation rules flag never take the stored-sample shortcut, so the
      // caller enqueues RIPE work for them.
      if (AtlasHopGeoRetriangulationRules.BlocksStoredSampleMeshShortcut(hop))
      {
         return false;
      }

      // Every later check reads and promotes this resolved write-target row, not necessarily the
      // hop itself.
      AtlasTracerouteHopGeoEntity geoRow =
         await AtlasHopDeviceGeoRules
            .ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
            .ConfigureAwait(false);

      // Stored samples alone justify skipping, unless the POP RTT anchors below contradict the
      // stored position.
      if (await AtlasHopDeviceGeoRules
            .ShouldSkipStoredSampleRipeEnqueueAsync(
               db,
               _contributorBestRtt,
               geoRow,
               hop.HopIp,
               _atlasConfig,
               cancellationToken)
            .ConfigureAwait(false))
      {
         // The anchor check needs a trace context, both stored coordinates and the physics flag.
         // If any is missing, the stored estimate is accepted without it.
         if (popRttTraceContext is not null &&
             geoRow.Latitude is { } rowLat &&
             geoRow.Longitude is { } rowLon &&
             _atlasConfig.RipeHopGeoRttPhysicsEnabled &&
             await AtlasHopGeoPopRttPathAnchors
                .StoredEstimateViolatesPopAnchorsAsync(
                   db,
                   rowLat,
                   rowLon,
                   sourceAgentId,
                   targetAgentId,
                   popRttTraceContext,
                   cancellationToken)
                .ConfigureAwait(false))
         {
            // When the estimate conflicts with the anchors, the row is marked as refinement in
            // progress before returning false, so the RIPE path picks it up.
            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(
               hop,
               geoRow,
               utcNow);
            return false;
         }

         return true;
      }

      // Once the quick skip has failed, this tries to refine the estimate from stored ClickHouse
      // samples. The flags on the result choose the outcome in a fixed order: POP RTT band block,
      // then probe RTT spread block, then sample sufficiency, then whether the refinement was
      // applied.
      AtlasHopGeoClickHouseTriangulationRefinement.StoredSampleRefinementResult refinement =
         await AtlasHopGeoClickHouseTriangulationRefinement
            .TryApplyStoredSampleRefinementAsync(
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

      if (refinement.BlockedByPopRttBand)
      {
         _logger.LogInformation(
            "Atlas hop geo RIPE enqueue required for {HopIp}: stored triangulation estimate violates POP RTT band.",
            hop.HopIp);
         AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(hop, geoRow, utcNow);
         return false;
      }

      // Same outcome as the band block but without a log line: the row is promoted and a RIPE
      // enqueue is required.
      if (refinement.BlockedByBestProbeRttSpread)
      {
         AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(hop, geoRow, utcNow);
         return false;
      }

      // With too few samples nothing is promoted; the caller simply enqueues.
      if (!refinement.HasSufficientSamples)
      {
         return false;
      }

      // Sufficient samples but no refinement applied. Only an already registered complete estimate
      // allows a skip here; every other path returns false.
      if (!refinement.Applied)
      {
         if (AtlasHopGeoRetriangulationRules.NeedsRetriangulation(hop))
         {
            return false;
         }

         // Resolved again after the refinement call, so the checks below see the row as it stands
         // now.
         geoRow = await AtlasHopDeviceGeoRules
            .ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
            .ConfigureAwait(false);
         if (AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(geoRow))
         {
            return true;
         }

         // An existing estimate that lies outside the best-probe RTT disk is promoted before
         // returning false. Otherwise the method returns false with no state change.
         if (geoRow.Latitude is { } diskLat &&
             geoRow.Longitude is { } diskLon &&
             await AtlasHopGeoCompleteEstimateDiskAudit
                .IsStoredEstimateOutsideBestProbeDiskAsync(
                   _contributorBestRtt,
                   db,
                   hop.HopIp,
                   diskLat,
                   diskLon,
                   cancellationToken)
                .ConfigureAwait(false))
         {
            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(
               hop,
               geoRow,
               utcNow);
            return false;
         }

         return false;
      }

      // Refinement was applied, so the hop is skipped. The row is re-read only to decide whether
      // to log that the mesh cluster was sufficient.
      geoRow = await AtlasHopDeviceGeoRules
         .ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
         .ConfigureAwait(false);
      if (!AtlasHopDeviceGeoRules.HasStableCompleteMeshRttEstimate(geoRow) &&
          geoRow.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
      {
         _logger.LogInformation(
            "Atlas hop geo RIPE enqueue skipped for {HopIp}: stored mesh RTT cluster is sufficient for refinement.",
            hop.HopIp);
      }

      return true;
   }

   /// <summary>
   /// Whether the RIPE enqueue can be skipped because the canonical hop row already holds
   /// a complete or clamped estimate.
   /// </summary>
   private static async Task<bool> ShouldSkipAliasRipeEnqueueAsync(
      AlreLioDbContext db,
      string canonicalHopIp,
      CancellationToken cancellationToken)
   {
      // Read-only lookup of the first row with this hop IP. A missing row means nothing is known,
      // so the enqueue is not skipped.
      AtlasTracerouteHopGeoEntity? canonicalRow = await db.AtlasTracerouteHopGeos
         .AsNoTracking()
         .FirstOrDefaultAsync(
            x => x.HopIp == canonicalHopIp,
            cancellationToken)
         .ConfigureAwait(false);

      if (canonicalRow is null)
      {
         return false;
      }

      // Only Complete and NotNeeded statuses skip; any other status, including in-progress
      // refinement, still enqueues.
      return canonicalRow.RefinementStatusKind is
          AtlasHopRefinementStatusKind.Complete or
          AtlasHopRefinementStatusKind.NotNeeded;
   }

   /// <summary>
   /// Whether a hop was already triangulated inside the cooldown window.
   /// </summary>
   private static async Task<bool> WasTriangulatedRecentlyAsync(
      AlreLioDbContext db,
      string hopIp,
      DateTime cooldownCutoff,
      CancellationToken cancellationToken)
   {
      // A blank hop IP is reported as recently triangulated, so callers treat it as nothing to do.
      if (string.IsNullOrWhiteSpace(hopIp))
      {
         return true;
      }

      // Any row updated at or after the cutoff counts. For example, with a cutoff of now minus 6
      // hours, a row updated 2 hours ago returns true and one updated 7 hours ago returns false.
      return await db.AtlasTracerouteHopGeos
         .AsNoTracking()
         .AnyAsync(
            x => x.HopIp == hopIp &&
                 x.UpdatedAtUtc >= cooldownCutoff,
            cancellationToken)
         .ConfigureAwait(false);
   }

   /// <inheritdoc />
   public async Task EnqueueDueScheduledTriangulationTasksAsync(
      int batchSize,
      CancellationToken cancellationToken = default)
   {
      // batchSize caps how many POPs are examined, not how many tasks are queued; fewer agents
      // come back when POPs already have open tasks or have no agent.
      if (batchSize <= 0)
      {
         throw new ArgumentOutOfRangeException(nameof(batchSize));
      }

      IReadOnlyList<Guid> agentIds = await ListDueAgentIdsAsync(batchSize, cancellationToken)
         .ConfigureAwait(false);

      int enqueued = 0;
      foreach (Guid agentId in agentIds)
      {
         cancellationToken.ThrowIfCancellationRequested();

         try
         {
            // Scheduled runs use "system" as requester and "scheduled" as reason. Only successful
            // enqueues count toward the logged total.
            await EnqueueTriangulationTaskAsync(
               agentId,
               "system",
               "scheduled",
               null,
               cancellationToken)
               .ConfigureAwait(false);
            enqueued++;
         }
         catch (AtlasGeoTriangulationTaskConflictException)
         {
            // Another open task for this POP already runs or waits.
         }
         catch (InvalidOperationException ex)
         {
            // An InvalidOperationException skips only this agent at debug level, so one ineligible
            // POP does not stop the batch.
            _logger.LogDebug(
               "Scheduled POP geo triangulation was skipped for agent {AgentId}: {Reason}",
               agentId,
               ex.Message);
         }
      }

      if (enqueued > 0)
      {
         _logger.LogInformation(
            "Queued {Count} scheduled POP geo triangulation task(s).",
            enqueued);
      }
   }

   /// <inheritdoc />
   public async Task<int> EnqueueStartupTriangulationForAllEligiblePopsAsync(
      CancellationToken cancellationToken = default)
   {
      // Each candidate pairs a POP with one of its agents; the agent is the one used to enqueue.
      IReadOnlyList<(Guid PopId, Guid AgentId)> candidates =
         await ListStartupEligiblePopAgentsAsync(cancellationToken).ConfigureAwait(false);

      int enqueued = 0;
      foreach ((Guid popId, Guid agentId) in candidates)
      {
         cancellationToken.ThrowIfCancellationRequested();

         // A POP with an open task is not enqueued again, but its plans are still refreshed below.
         if (!await HasOpenTriangulationTaskForPopByIdAsync(popId, cancellationToken)
               .ConfigureAwait(false))
         {
            try
            {
               await EnqueueTriangulationTaskAsync(
                  agentId,
                  "system",
                  "startup",
                  null,
                  cancellationToken)
                  .ConfigureAwait(false);
               enqueued++;
            }
            catch (AtlasGeoTriangulationTaskConflictException)
            {
               // Another open task for this POP already runs or waits.
            }
            catch (InvalidOperationException ex)
            {
               _logger.LogDebug(
                  "Startup POP geo triangulation was skipped for agent {AgentId}: {Reason}",
                  agentId,
                  ex.Message);
               // A rejected enqueue also skips the plan refresh for this POP; a conflict falls
               // through to it.
               continue;
            }
         }

         // Refresh the plans of the open task for this POP.
         if (await HasOpenTriangulationTaskForPopByIdAsync(popId, cancellationToken)
               .ConfigureAwait(false))
         {
            await RefreshTriangulationPlansForPopAsync(popId, cancellationToken)
               .ConfigureAwait(false);
         }
      }

      if (enqueued > 0)
      {
         _logger.LogInformation(
            "Atlas startup: queued {Count} POP geo triangulation task(s) for landmark bootstrap.",
            enqueued);
      }

      // Returns only newly queued tasks, not POPs whose plans were refreshed.
      return enqueued;
   }

   /// <inheritdoc />
   public Task RefreshTriangulationPlansForPopAsync(
      Guid popId,
      CancellationToken cancellationToken = default)
   {
      return PersistTriangulationPlansForPopAsync(popId, cancellationToken);
   }

   private async Task<IReadOnlyList<Guid>> ListDueAgentIdsAsync(
      int batchSize,
      CancellationToken cancellationToken)
   {
      DateTime utcNow = DateTime.UtcNow;
      // For example, with a one-day minimum interval, a POP last triangulated 30 hours ago is due
      // and one triangulated 10 hours ago is not, unless its status is Pending or InProgress.
      DateTime retriangulationCutoff =
         utcNow - AtlasPopGeoCoordinates.TriangulationRetriangulationMinInterval;

      await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

      // Only POPs without declared coordinates, and not failed, are considered. A POP is due
      // when it is Pending or Running, when it was never triangulated, or when its last run is
      // older than the minimum interval. Never-triangulated POPs sort first as DateTime.MinValue.
      List<Guid> duePopIds = await db.AtlasPops.AsNoTracking()
         .Where(pop =>
            pop.DeclaredLatitude == null &&
            pop.DeclaredLongitude == null)
         .Where(pop => pop.GeoTriangulationStatusKind != AtlasGeoTriangulationStatusKind.Failed)
         .Where(pop =>
            pop.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.Pending ||
            pop.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.InProgress ||
            pop.GeoTriangulatedAtUtc == null ||
            pop.GeoTriangulatedAtUtc < retriangulationCutoff)
         .OrderBy(pop => pop.GeoTriangulatedAtUtc ?? DateTime.MinValue)
         .Select(pop => pop.Id)
         .Take(batchSize)
         .ToListAsync(cancellationToken)
         .ConfigureAwait(false);

      // Take(batchSize) was applied before open-task filtering, so this list can be shorter than
      // batchSize.
      var agentIds = new List<Guid>(duePopIds.Count);
      foreach (Guid popId in duePopIds)
      {
         cancellationToken.ThrowIfCancellationRequested();

         // POPs that already have an open task are skipped, so a batch never queues a duplicate
         // for a POP.
         if (await HasOpenTriangulationTaskForPopAsync(db, popId, cancellationToken).ConfigureAwait(false))
         {
            continue;
         }

         // The agent with the lowest IdAgent is chosen so repeated runs pick the same agent.
         // Guid.Empty here means the POP has no mesh profile, and the POP is dropped.
         Guid agentId = await db.AtlasAgentMeshProfiles.AsNoTracking()
                           .Where(x => x.IdAtlasPop == popId)
                           .OrderBy(x => x.IdAgent)
                           .Select(x => x.IdAgent)
                           .FirstOrDefaultAsync(cancellationToken)
                           .ConfigureAwait(false);

         if (agentId != Guid.Empty)
         {
            agentIds.Add(agentId);
         }
      }

      return agentIds;
   }

   private static async Task<bool> HasOpenTriangulationTaskForPopAsync(
      AlreLioDbContext db,
      Guid popId,
      CancellationToken cancellationToken)
   {
      // Open tasks are matched by deserializing each payload and comparing the POP id, not by text
      // search on the JSON.
      return await AlreLio.Data.Persistence.Tasks.AlreLioOpenTaskLookup.HasOpenTaskAsync(
            db,
            "atlas.geo.triangulate",
            payload => payload.IsPopTarget && payload.IdAtlasPop == popId,
            AtlasGeoTriangulateTaskPayload.Deserialize,
            cancellationToken)
         .ConfigureAwait(false);
   }

   private static async Task MarkPopCollectingSamplesAsync(
      AlreLioDbContext db,
      Guid agentId,
      CancellationToken cancellationToken)
   {
      // The query is tracked, so the status change below is saved through the same context.
      AtlasPopEntity? pop = await db.AtlasAgentMeshProfiles
                               .Where(profile => profile.IdAgent == agentId && profile.IdAtlasPop != null)
                               .Join(
                                  db.AtlasPops,
                                  profile => profile.IdAtlasPop,
                                  p => p.Id,
                                  (profile, p) => p)
                               .FirstOrDefaultAsync(cancellationToken)
                               .ConfigureAwait(false);

      if (pop is null || AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop))
      {
         return;
      }

      // A Complete status counts only with a saved estimate; Complete without one is moved back to
      // InProgress.
      if (pop.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.Complete &&
          AtlasPopGeoCoordinates.HasSavedTriangulationEstimate(pop))
      {
         return;
      }

      pop.GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.InProgress;
      await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
   }

   private async Task<bool> HasOpenTriangulationTaskForPopByIdAsync(
      Guid popId,
      CancellationToken cancellationToken)
   {
      // Opens its own context so callers without one can check, at the cost of one context per
      // call.
      await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

      return await HasOpenTriangulationTaskForPopAsync(db, popId, cancellationToken)
         .ConfigureAwait(false);
   }

   /// <inheritdoc />
   public async Task ResetAndForceTriangulationAsync(
      Guid popId,
      CancellationToken cancellationToken = default)
   {
      List<Guid> agentIds;
      await using (AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
      {
         // Loaded with tracking because the estimate, confidence and status are changed and saved
         // below.
         AtlasPopEntity pop = await db.AtlasPops
            .FirstOrDefaultAsync(x => x.Id == popId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new KeyNotFoundException("POP not found.");

         if (AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop))
         {
            throw new InvalidOperationException(
               "POP location uses declared coordinates; triangulation reset does not apply.");
         }

         // Agent ids are read before the context closes, because the enqueue loop after it needs
         // them.
         agentIds = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.IdAtlasPop == popId)
            .Select(x => x.IdAgent)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

         // Samples from every agent of the POP are deleted first, so the rerun starts from fresh
         // measurements.
         await _triangulationSampleAggregator.DeleteSamplesForSourceAgentsAsync(agentIds, cancellationToken)
            .ConfigureAwait(false);

         // The POP drops back to Candidate confidence and Pending status, which also makes it due
         // for scheduled runs.
         AtlasPopGeoCoordinates.ClearTriangulationEstimate(pop);
         pop.PopConfidenceKind = AtlasPopConfidenceKind.Candidate;
         pop.GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.Pending;

         await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

         // Runs after the save, so the POP is already Pending when in-flight bootstrap work is
         // cancelled.
         await _popRipeBootstrap.CancelInFlightBootstrapForPopAsync(
               popId,
               cancellationToken)
            .ConfigureAwait(false);
      }

      // Every agent of the POP is tried. Conflicts are ignored, but unlike the scheduled path an
      // InvalidOperationException propagates to the caller.
      foreach (Guid agentId in agentIds)
      {
         try
         {
            await EnqueueTriangulationTaskAsync(
               agentId,
               "system",
               "reset",
               null,
               cancellationToken)
               .ConfigureAwait(false);
         }
         catch (AtlasGeoTriangulationTaskConflictException)
         {
            // An open task already exists for this POP.
         }
      }

      // Starts the next pending task right away; the running task is advanced only when a pending
      // one was actually started.
      if (await TryExecuteNextPendingTaskAsync(cancellationToken).ConfigureAwait(false))
      {
         await TryAdvanceRunningTriangulationTaskAsync(cancellationToken).ConfigureAwait(false);
      }
   }

   /// <inheritdoc />
   public async Task<bool> HasOpenTriangulationTaskForAgentAsync(
      Guid agentId,
      CancellationToken cancellationToken = default)
   {
      // Guid.Empty is rejected before any database work.
      if (agentId == Guid.Empty)
      {
         throw new ArgumentException("agentId is required.", nameof(agentId));
      }

      await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

      // Uses the first mesh profile found for the agent. Both a missing profile and a profile
      // without a POP give null.
      Guid? popId = await db.AtlasAgentMeshProfiles.AsNoTracking()
         .Where(x => x.IdAgent == agentId)
         .Select(x => x.IdAtlasPop)
         .FirstOrDefaultAsync(cancellationToken)
         .ConfigureAwait(false);

      // An agent without a POP cannot have a POP-targeted task, so the answer is false.
      if (popId is null)
      {
         return false;
      }

      return await HasOpenTriangulationTaskForPopAsync(db, popId.Value, cancellationToken)
         .ConfigureAwait(false);
   }
}
