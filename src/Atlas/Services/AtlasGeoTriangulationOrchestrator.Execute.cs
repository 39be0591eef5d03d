using System.Text.Json;
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasGeoTriangulationOrchestrator
{
    /// <inheritdoc />
    public async Task ExecuteAsync(Guid taskId, CancellationToken cancellationToken = default)
    {
        // Each call opens its own context and disposes it on return, so nothing tracked here
        // outlives one pass.
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var task = await db.Tasks
            .FirstOrDefaultAsync(x => x.Id == taskId && x.TaskType == "atlas.geo.triangulate", cancellationToken)
            .ConfigureAwait(false);
        // Only open tasks run, and a task deferred for the RIPE quota waits for its time.
        var utcNow = DateTime.UtcNow;
        // A missing id, or an id that belongs to another task type, is ignored the same way, and
        // nothing is saved.
        if (task is null
            || task.Status is not (AlreLioTaskStatus.Pending or AlreLioTaskStatus.Running)
            || task.ExecuteAfterUtc > utcNow)
        {
            return;
        }

        AtlasGeoTriangulateTaskPayload payload;
        // Only these two exception types are turned into a failed task. Any other exception
        // propagates and leaves the task as it was.
        try
        {
            payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
        }
        catch (Exception ex) when (ex is InvalidOperationException or JsonException)
        {
            // A task can fail here while still Pending, so StartedAt stays unset.
            await FailTaskAsync(db, task, "Invalid atlas geo triangulate task payload.", cancellationToken).ConfigureAwait(false);
            return;
        }

        // Only the first pass moves Pending to Running and stamps StartedAt. A resumed Running
        // task keeps its original start time and skips this save.
        if (task.Status == AlreLioTaskStatus.Pending)
        {
            task.Status = AlreLioTaskStatus.Running;
            task.StartedAt = utcNow;
            task.ErrorMessage = null;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        // If a payload reports both kinds, the POP branch wins because it is checked first.
        if (payload.IsPopTarget)
        {
            await ExecutePopAsync(db, task, payload, cancellationToken).ConfigureAwait(false);
        }
        else if (payload.IsHopTarget)
        {
            await ExecuteHopAsync(db, task, payload, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await FailTaskAsync(db, task, $"Unknown triangulation target kind '{payload.TargetKind}'.", cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Drives POP triangulation over several passes. It completes only when the POP has declared
    /// coordinates or a ClickHouse refine succeeds, and fails only on a missing POP or agent or a
    /// failed RIPE bootstrap. In every other case it returns with the task still Running.
    /// </summary>
    private async Task ExecutePopAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        AtlasGeoTriangulateTaskPayload payload,
        CancellationToken cancellationToken)
    {
        var popId = await ResolvePopIdAsync(db, payload, cancellationToken).ConfigureAwait(false);
        var pop = popId == Guid.Empty
            ? null
            : await db.AtlasPops.FirstOrDefaultAsync(x => x.Id == popId, cancellationToken).ConfigureAwait(false);
        // A null agent id becomes Guid.Empty, so one check covers both a null and an empty id.
        var agentId = payload.IdAgent ?? Guid.Empty;
        if (pop is null || agentId == Guid.Empty)
        {
            await FailTaskAsync(db, task, "The POP or agent of this triangulation task no longer exists.", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Declared coordinates are not triangulated: the task ends with the POP as it stands.
        if (AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop))
        {
            // Triangulation entries are removed from the agents' plans before the task completes,
            // so their probes stop measuring for it.
            await StripTriangulationFromPopAgentsAsync(popId, cancellationToken).ConfigureAwait(false);
            await CompleteTaskAsync(db, task, payload.WithPopResult(pop).ToJson(), cancellationToken).ConfigureAwait(false);
            return;
        }

        await MarkPopCollectingSamplesAsync(db, agentId, cancellationToken).ConfigureAwait(false);
        // The POP's agents get triangulation entries in their plans, so their probes add samples
        // while the RIPE bootstrap runs.
        await PersistTriangulationPlansForPopAsync(popId, cancellationToken).ConfigureAwait(false);

        if (!_popRipeBootstrap.IsRipeWorkflowFinished(payload))
        {
            await _popRipeBootstrap.EnsureStartedAsync(popId, agentId, task.Id, cancellationToken).ConfigureAwait(false);
            await _popRipeBootstrap.TryAdvanceTaskAsync(task.Id, cancellationToken).ConfigureAwait(false);
            // The bootstrap writes the task through its own context.
            await db.Entry(task).ReloadAsync(cancellationToken).ConfigureAwait(false);
            // The payload is read again so the finished check and the failure check below see the
            // status the bootstrap wrote, not the one this pass started with.
            payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
            // Still measuring, or deferred for the daily quota: a later pass goes on from here.
            if (task.Status != AlreLioTaskStatus.Running || !_popRipeBootstrap.IsRipeWorkflowFinished(payload))
            {
                return;
            }
        }

        var refined = await _geoTriangulation.RefinePopFromClickHouseSamplesAsync(agentId, cancellationToken)
            .ConfigureAwait(false);
        // The refine call is not given this context, so the POP is reloaded before its values go
        // into the result payload or are changed below.
        await db.Entry(pop).ReloadAsync(cancellationToken).ConfigureAwait(false);
        if (refined)
        {
            // After a successful refine the POP has coordinates, so the triangulation plan entries
            // are no longer needed.
            await StripTriangulationFromPopAgentsAsync(popId, cancellationToken).ConfigureAwait(false);
            await CompleteTaskAsync(db, task, payload.WithPopResult(pop).ToJson(), cancellationToken).ConfigureAwait(false);
            return;
        }

        // Without enough samples the task stays running while the mesh collects them, unless the
        // RIPE bootstrap failed.
        if (string.Equals(payload.RipeWorkflowStatus, "failed", StringComparison.Ordinal))
        {
            // This status change is saved by the SaveChanges inside FailTaskAsync, in the same
            // commit as the task failure.
            pop.GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.Failed;
            await FailTaskAsync(db, task, "POP geo triangulation failed: too few RTT samples after the RIPE Atlas bootstrap.", cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Places one traceroute hop. It tries a registered estimate, the cooldown, the alias check and
    /// stored samples, in that order, before it submits RIPE measurements. Only a run that reaches
    /// RIPE needs an API key.
    /// </summary>
    private async Task ExecuteHopAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        AtlasGeoTriangulateTaskPayload payload,
        CancellationToken cancellationToken)
    {
        // The trimmed address is used for every later lookup, while payload.TargetIpv4 itself
        // stays as stored.
        var targetIpv4 = payload.TargetIpv4?.Trim();
        if (string.IsNullOrEmpty(targetIpv4) || !AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(targetIpv4))
        {
            await FailTaskAsync(db, task, "Hop geo triangulation needs a public IPv4 target.", cancellationToken).ConfigureAwait(false);
            return;
        }

        var agentIps = await ListAgentPublicIpv4Async(db, cancellationToken).ConfigureAwait(false);
        // Agent addresses are trimmed and compared ordinally, so the target must match one of them
        // exactly.
        if (agentIps.Contains(targetIpv4))
        {
            await FailTaskAsync(db, task, "The target is an agent's own public address.", cancellationToken).ConfigureAwait(false);
            return;
        }

        if (await TryCompleteHopGeoTaskForRegisteredEstimateAsync(
                db, task, payload, targetIpv4, payload.IdAtlasTracerouteHopGeo, cancellationToken)
            .ConfigureAwait(false))
        {
            return;
        }

        var utcNow = DateTime.UtcNow;
        // An empty source agent id is treated as no source agent from here on.
        var sourceAgentId = payload.IdSourceAgent == Guid.Empty ? (Guid?)null : payload.IdSourceAgent;
        var hop = await AtlasRipeHopGeoPipeline.ResolveWorkflowHopAsync(db, payload.IdAtlasTracerouteHopGeo, targetIpv4, cancellationToken)
            .ConfigureAwait(false);
        // Any trigger other than exactly "operator", including a missing one, counts as scheduled.
        var isScheduled = !string.Equals(payload.Trigger, "operator", StringComparison.Ordinal);

        // A fresh run tries what is already known before it spends RIPE credits; a run that has a
        // measurement recorded resumes it.
        if (hop is not null && payload.IdAtlasRipeMeasurement is null)
        {
            // For an alias the measurement address can differ from hop.HopIp. The alias check
            // below runs only in that case.
            var measurementHopIp = await _hopDeviceCluster.ResolveMeasurementHopIpAsync(db, hop.HopIp, cancellationToken)
                .ConfigureAwait(false);
            // Only scheduled runs honour the cooldown and the alias skip. Operator runs go on to
            // the stored-sample check and RIPE.
            if (isScheduled
                && (await WasTriangulatedRecentlyAsync(db, hop.HopIp, utcNow - TriangulationCooldown, cancellationToken).ConfigureAwait(false)
                    || (!string.Equals(measurementHopIp, hop.HopIp, StringComparison.Ordinal)
                        && await ShouldSkipAliasRipeEnqueueAsync(db, measurementHopIp, cancellationToken).ConfigureAwait(false))))
            {
                await CompleteHopTaskAsync(db, task, payload, hop, cancellationToken).ConfigureAwait(false);
                return;
            }

            var traceContext = await ResolveTraceRttContextAsync(sourceAgentId, payload.IdTargetAgent, measurementHopIp, cancellationToken)
                .ConfigureAwait(false);
            var skip = await TrySkipRipeEnqueueUsingStoredSamplesAsync(
                    db, hop, sourceAgentId, payload.IdTargetAgent, utcNow, traceContext, cancellationToken)
                .ConfigureAwait(false);
            // Saved even when the skip fails, because the stored-sample check can promote
            // refinement state on tracked rows that must persist before the RIPE run.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            if (skip)
            {
                await CompleteHopTaskAsync(db, task, payload, hop, cancellationToken).ConfigureAwait(false);
                return;
            }
        }

        // The key is checked only after the stored-sample shortcut, so a hop can still complete
        // from samples without RIPE configured.
        var apiKey = _atlasConfig.IsRipeConfigured ? _atlasConfig.ResolveRipeApiKey() : null;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            await FailTaskAsync(db, task, "RIPE Atlas is not configured and stored samples do not place this hop.", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var measurement = await FindOrCreateInFlightMeasurementAsync(db, payload, cancellationToken).ConfigureAwait(false);
        if (measurement is null)
        {
            await FailTaskAsync(db, task, "No RIPE Atlas measurement could be recorded for this hop.", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var measurementId = measurement.Id;
        // A null resume means no message id was stored anywhere, so an empty resume starts the
        // workflow from discovery.
        var resume = BuildWorkflowResume(payload, measurement) ?? new AtlasRipeHopGeoWorkflowResume();
        // The measurement id is saved in the payload at once, so a restarted worker resumes it.
        if (payload.IdAtlasRipeMeasurement != measurementId)
        {
            payload = payload.WithRipeRecovery(measurementId);
            task.PayloadJson = payload.ToJson();
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        RipeAtlasPingMeasurementResult result;
        try
        {
            // This copy keeps the callback on the payload as it stood when the run began, even
            // after payload is reassigned below.
            var progressPayload = payload;
            result = await _hopGeoPipeline.RunDiscoveryAndRefinementAsync(
                    db,
                    measurementId,
                    targetIpv4,
                    payload.IdAtlasTracerouteHopGeo,
                    new RipeAtlasCredentials(apiKey),
                    AtlasRipeHopGeoPipeline.BuildPollOptions(_atlasConfig),
                    resume,
                    (progress, ct) => SaveWorkflowProgressAsync(task.Id, measurementId, progressPayload, progress, ct),
                    sourceAgentId,
                    payload.IdTargetAgent,
                    markHopInProgress: true,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (RipeAtlasDailyQuotaExceededException)
        {
            // Progress saves may have rewritten the task through another context, so it is
            // reloaded before the deferral overwrites it.
            await db.Entry(task).ReloadAsync(cancellationToken).ConfigureAwait(false);
            await RescheduleTaskForRipeDailyQuotaAsync(db, task, measurementId, payload, cancellationToken).ConfigureAwait(false);
            return;
        }
        catch (Exception ex) when (ex is RipeAtlasMeasurementFailedException or HttpRequestException or JsonException)
        {
            // Other exception types propagate and leave the task Running and the measurement in
            // its last saved state.
            await db.Entry(task).ReloadAsync(cancellationToken).ConfigureAwait(false);
            await FailMeasurementAndTaskAsync(db, task, measurementId, payload, ex.Message, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Progress saves wrote the task and the measurement through their own contexts.
        await db.Entry(task).ReloadAsync(cancellationToken).ConfigureAwait(false);
        await db.Entry(measurement).ReloadAsync(cancellationToken).ConfigureAwait(false);
        payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
        try
        {
            await _hopGeoPipeline.PersistHopProbeSamplesAsync(
                    db, measurement, payload.IdAtlasTracerouteHopGeo, result, applyCoordinates: true, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            await FailHopGeoTaskAfterPersistAttemptAsync(
                    db,
                    task,
                    measurement,
                    payload,
                    ex.Message,
                    HopGeoFailureStage.Persist,
                    AtlasRipeTriangulationSamplePersistence.PersistHopProbeSamplesResult.Empty,
                    ex,
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // These measurement changes are committed by the SaveChanges inside CompleteTaskAsync.
        measurement.MsmId = result.MsmId;
        measurement.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
        measurement.CompletedAtUtc = DateTime.UtcNow;
        // A hop not found before the run is looked up again after it. If it is still absent, the
        // task completes without coordinates.
        hop ??= await AtlasRipeHopGeoPipeline.ResolveWorkflowHopAsync(db, payload.IdAtlasTracerouteHopGeo, targetIpv4, cancellationToken)
            .ConfigureAwait(false);
        await CompleteHopTaskAsync(db, task, payload, hop, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Completes the task, with the hop's coordinates in the payload when the hop has them.
    /// </summary>
    private static async Task CompleteHopTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        AtlasGeoTriangulateTaskPayload payload,
        AtlasTracerouteHopGeoEntity? hop,
        CancellationToken cancellationToken)
    {
        var geoRow = hop is null
            ? null
            : await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken).ConfigureAwait(false);
        var resultPayload = geoRow is { Latitude: { } lat, Longitude: { } lon }
            ? payload.WithHopResult(lat, lon, geoRow.GeoRadiusKm ?? 0d)
            : payload;
        await CompleteTaskAsync(db, task, resultPayload.ToJson(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The RTT of the hop on the latest trace between the two agents, relative to the trace's
    /// end; null when either agent or the trace is missing.
    /// </summary>
    private async Task<AtlasHopGeoPopRttPathAnchors.HopTraceRttContext?> ResolveTraceRttContextAsync(
        Guid? sourceAgentId,
        Guid? targetAgentId,
        string measurementHopIp,
        CancellationToken cancellationToken)
    {
        if (sourceAgentId is not { } source || targetAgentId is not { } target)
        {
            return null;
        }

        // TriangulationCooldown is passed to the trace lookup as its time window.
        var trace = await _tracerouteStore.FindLatestTraceAsync(
                source, target, AtlasPathDirectionKind.Outbound, TriangulationCooldown, cancellationToken)
            .ConfigureAwait(false);
        var hops = trace?.Hops
            .Select(h => new AtlasTracerouteHopItem { HopIndex = h.HopIndex, HopIp = h.HopIp, RttMs = h.RttMs })
            .ToList();
        var map = await BuildTraceRttByMeasurementHopIpAsync(source, target, hops, cancellationToken).ConfigureAwait(false);
        // Null also results when the hop is not on the trace or has no positive RTT there.
        return map.TryGetValue(measurementHopIp, out var context) ? context : null;
    }
}
