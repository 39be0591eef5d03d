/*
 * Starts, deduplicates, lists, inspects and clears geo triangulation tasks stored in the main
 * database's task table. Each public method opens its own context from the factory and disposes it
 * before returning, so no context or tracked entity is shared between calls. TryStartForHopAsync
 * and StartAsync both look for a Pending or Running task for the same target first and return its
 * id instead of inserting another. StartAsync must also pass the geo gate's checks, and after
 * committing the new row it asks the task runner to execute it at once. GetGeoTaskDetailsAsync
 * splits a task's probe measurements into work and evaluation rows, and ClearGeoTaskHistoryAsync
 * deletes those rows together with the tasks.
 */
using AlreLio.Data;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>Creates or deduplicates RIPE geo triangulation tasks and kicks (<see cref="IAtlasTaskRun"/>).</summary>
public sealed partial class AtlasGeoTriangulationTaskService : IAtlasGeoTriangulationTaskService
{
    /// <inheritdoc />
    public async Task<Guid?> TryStartForHopAsync(
        string hopIp,
        string requestedBy,
        CancellationToken cancellationToken)
    {
        // Returns null rather than throwing when RIPE is not configured, so the argument checks
        // below run only once RIPE is configured.
        if (!_atlasOptions.IsRipeConfigured)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(hopIp))
        {
            throw new ArgumentException("hopIp is required.", nameof(hopIp));
        }

        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        }

        // The trimmed value is used for the IPv4 check, the duplicate match, the hop lookup and
        // the payload, so input with surrounding spaces resolves to the same task as the bare
        // address.
        var measurementHopIp = hopIp.Trim();
        if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(measurementHopIp))
        {
            throw new ArgumentException("hopIp must be a public routable IPv4 address.");
        }

        await using var db = await _mainDbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Asks the shared open-task lookup for a task of this type whose payload deserializes with
        // Mode "tracerouteHop" and a trimmed HopIp equal to this address, both compared
        // case-insensitively; a match is returned as is, so repeated requests reuse one task.
        var existing = await AlreLioOpenTaskLookup.FindOpenTaskIdAsync(
            db,
            "atlas.geo.triangulate",
            p => string.Equals(p.Mode, "tracerouteHop", StringComparison.OrdinalIgnoreCase)
                 && string.Equals(
                     p.HopIp?.Trim(),
                     measurementHopIp,
                     StringComparison.OrdinalIgnoreCase),
            AtlasGeoTriangulateTaskPayload.Deserialize,
            cancellationToken).ConfigureAwait(false);

        if (existing.HasValue)
        {
            return existing.Value;
        }

        // Only hops that already have a geo row can be refined; a missing row or one marked
        // NoPublicGeoSource yields null, and nothing is written.
        var hop = await db.AtlasTracerouteHopGeos
            .FirstOrDefaultAsync(x => x.HopIp == measurementHopIp, cancellationToken).ConfigureAwait(false);
        if (hop is null
            || hop.RefinementStatusKind == AtlasHopRefinementStatusKind.NoPublicGeoSource)
        {
            return null;
        }

        var nowUtc = DateTime.UtcNow;
        var taskId = Guid.NewGuid();
        // The task row is only added here; it is persisted by the SaveChangesAsync below, so the
        // task insert and the hop's in-progress marking go out in a single save.
        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = taskId,
            TaskType = "atlas.geo.triangulate",
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = requestedBy,
            PayloadJson = AtlasGeoTriangulateTaskPayload.ForTracerouteHop(measurementHopIp, hop.Id).ToJson(),
            CreatedAt = nowUtc,
        });

        // The write target is resolved from the hop first, then the hop is forced into operator
        // refinement in progress, stamped with the same time as the task's CreatedAt.
        var target = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken).ConfigureAwait(false);
        AtlasHopDeviceGeoRules.ForceOperatorRefinementInProgress(hop, target, nowUtc);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The start is logged only after the save has succeeded.
        AtlasHopGeoTriangulationOperatorLog.RipeGeoTaskRefineStarted(_logger, measurementHopIp, taskId);

        return taskId;
    }

    /// <inheritdoc />
    public async Task<StartAtlasGeoTriangulateResult> StartAsync(
        Guid agentId,
        string requestedBy,
        string trigger,
        string? correlationId,
        CancellationToken cancellationToken)
    {
        // Options, arguments and trigger are all checked before any database context is opened.
        _atlasOptions.Validate();
        if (agentId == Guid.Empty)
        {
            ThrowValidation("agentId is required.");
        }

        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            ThrowValidation("requestedBy is required.");
        }

        ThrowIfUnknownTrigger(trigger);

        await using var db = await _mainDbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The singleton mesh profile may be absent; in that case the inherit flag passed to the
        // gate is false.
        var apFile = await db.AtlasAgentMeshProfiles
            .FirstOrDefaultAsync(
                x => x.Id == AtlasAgentMeshProfileEntity.GlobalSingletonId,
                cancellationToken)
            .ConfigureAwait(false);
        // Access rows are ensured before the gating state is read, so the state includes any rows
        // inherited just now; EnsureAllowed then decides whether the start may continue.
        await _geoGate
            .EnsureGeoTriangulationAccessRowsInheritedAsync(db, cancellationToken, apFile?.InheritProdGeoFromPeeringDb == true)
            .ConfigureAwait(false);
        var state = await _geoGate.GetGatingStateAsync(db, cancellationToken).ConfigureAwait(false);
        _geoGate.EnsureAllowed(state);

        AtlasPopEntity? pop;
        // When the agent id maps to a pop, that pop must exist and have a probe IPv4. Otherwise
        // any pop with a probe address is taken, preferring PreferredProbeEnabled because true
        // sorts after false and the order is descending. Both branches throw the agent-busy
        // exception when no probe address is found.
        if (AtlasGeoTriangulateWorkflow.TryParseAgentId(agentId, out var popId))
        {
            pop = await db.AtlasPops
                .FirstOrDefaultAsync(x => x.Id == popId, cancellationToken)
                .ConfigureAwait(false);
            if (pop is null || string.IsNullOrWhiteSpace(pop.ProbeIpv4))
            {
                throw new AtlasGeoTriangulationAgentBusyException("No RIPE probe is available yet.");
            }
        }
        else
        {
            pop = await db.AtlasPops
                .Where(x => x.ProbeIpv4 != null && x.ProbeIpv4 != "")
                .OrderByDescending(x => x.PreferredProbeEnabled)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            if (pop is null || string.IsNullOrWhiteSpace(pop.ProbeIpv4))
            {
                throw new AtlasGeoTriangulationAgentBusyException("No RIPE probe is available yet.");
            }
        }

        // Starts at 0 but is reassigned on both the reuse path and the insert path before it is
        // returned.
        var ripeMaxRetries = 0;
        AlreLioTaskEntity? existing;
        // The duplicate check runs at most three times. Failures on attempts 0 and 1 are caught;
        // tracked entries are then reloaded, or detached if reloading fails, and the loop waits 75
        // ms and then 150 ms. A failure on attempt 2 is not caught and propagates.
        for (var attempt = 0;; attempt++)
        {
            try
            {
                // Matches a Pending or Running task of this type whose raw payload JSON contains
                // the agent id text or the pop's probe IPv4 as a substring, so a task for either
                // the same agent or the same probe is reused.
                existing = await db.Tasks
                    .Where(t =>
                        t.TaskType == AtlasTaskTypes.GeoTriangulate
                        && (t.Status == AlreLioTaskStatus.Pending || t.Status == AlreLioTaskStatus.Running))
                    .FirstOrDefaultAsync(
                        t => (t.PayloadJson != null && t.PayloadJson.Contains(agentId.ToString()))
                             || (t.PayloadJson != null && t.PayloadJson.Contains(pop.ProbeIpv4!)),
                        cancellationToken)
                    .ConfigureAwait(false);
                break;
            }
            catch when (attempt < 2)
            {
                foreach (var entry in db.ChangeTracker.Entries().ToList())
                {
                    try
                    {
                        await entry.ReloadAsync(cancellationToken).ConfigureAwait(false);
                    }
                    catch
                    {
                        entry.State = EntityState.Detached;
                    }
                }

                await Task.Delay(75 * (1 << attempt), cancellationToken).ConfigureAwait(false);
            }
        }

        // A reused task's stored payload is re-checked against the current gating state, and its
        // stored RipeMaxRetries is clamped. A budget-exhausted failure is logged with the existing
        // task id and rethrown, and no new row is created.
        if (existing is not null)
        {
            try
            {
                var existingPayload = SafeParse(existing.PayloadJson);
                _geoGate.ValidateRipePayload(state, existingPayload);
                ripeMaxRetries = AtlasGeoTriangulateWorkflow.ClampRipeMaxRetries(
                    state,
                    existingPayload?.RipeMaxRetries);
            }
            catch (AtlasGeoTriangulationBudgetExhaustedException ex)
            {
                AtlasGeoTriangulationWorkflowLog.RipeTaskFailedBudget(
                    _logger,
                    existing.Id,
                    agentId.ToString(),
                    ex.LimitUsd,
                    ex.EstimatedTotalUsd);
                throw;
            }

            return new StartAtlasGeoTriangulateResult(
                existing.Id,
                ripeMaxRetries,
                GeoGateDialSummary.FromState(state));
        }

        var id = Guid.NewGuid();
        var now = DateTime.UtcNow;
        var popIdForPayload = pop.Id == Guid.Empty ? (Guid?)null : pop.Id;
        // With no stored value to honour, the retry limit comes from the gating state alone.
        ripeMaxRetries = AtlasGeoTriangulateWorkflow.ClampRipeMaxRetries(state, null);
        var payload = AtlasGeoTriangulateTaskPayload.ForAgent(
            agentId,
            popIdForPayload,
            correlationId,
            null,
            null,
            null,
            ripeMaxRetries: ripeMaxRetries);

        // The gate check and the cost check both run before any insert, so a payload that exhausts
        // the budget leaves no task row; the log uses the id that was never saved.
        try
        {
            _geoGate.ValidateRipePayload(state, payload);
            AtlasGeoTriangulateWorkflow.ValidateGeoCost(payload);
        }
        catch (AtlasGeoTriangulationBudgetExhaustedException ex)
        {
            AtlasGeoTriangulationWorkflowLog.RipeTaskFailedBudget(
                _logger,
                id,
                agentId.ToString(),
                ex.LimitUsd,
                ex.EstimatedTotalUsd);
            throw;
        }

        try
        {
            // The insert runs in an explicit transaction that is committed only after
            // SaveChangesAsync succeeds. Any exception is logged with the agent id and rethrown,
            // and the transaction is disposed without being committed.
            await using var tx = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            var task = new AlreLioTaskEntity
            {
                Id = id,
                TaskType = AtlasTaskTypes.GeoTriangulate,
                Status = AlreLioTaskStatus.Pending,
                RequestedBy = requestedBy,
                PayloadJson = payload.ToJson(),
                CreatedAt = now,
            };
            db.Tasks.Add(task);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await tx.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Atlas geo.triangulate insert failed for agent {AgentId}.", agentId);
            throw;
        }

        try
        {
            // Appends the correlation id, or a placeholder when there is none, and the trigger as
            // extra text for the runner.
            var extra =
                $" Correlation ID: {AtlasGeoTriangulateWorkflow.CorrelationIdOrPlaceholder(correlationId)}; Trigger: {trigger};";
            // The committed task is executed at once instead of waiting to be scheduled. If this
            // throws, the task is marked as a pre-probe failure through a fresh context from the
            // factory and the exception is rethrown, so the caller gets no result for a task whose
            // start failed.
            await _tasks.ExecuteDueTaskAsync(id, extra, cancellationToken).ConfigureAwait(false);
            AtlasGeoTriangulateWorkflow.LogKickDone(_logger, id, agentId, trigger);
        }
        catch (Exception ex)
        {
            await AtlasGeoTriangulateFailure
                .MarkPreProbeFailureAsync(_mainDbFactory, id, pop.Id, _logger, ex, cancellationToken)
                .ConfigureAwait(false);
            throw;
        }

        return new StartAtlasGeoTriangulateResult(
            id,
            ripeMaxRetries,
            GeoGateDialSummary.FromState(state));
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<AlreLioTaskEntity>> ListGeoTaskHistoryAsync(CancellationToken cancellationToken)
    {
        await using var db = await _mainDbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Returns at most the 300 newest tasks of this type by CreatedAt, read without tracking.
        return await db.Tasks
            .AsNoTracking()
            .Where(x => x.TaskType == AtlasTaskTypes.GeoTriangulate)
            .OrderByDescending(x => x.CreatedAt)
            .Take(300)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<AtlasGeoTriangulateTaskDetailsResult?> GetGeoTaskDetailsAsync(
        Guid taskId,
        CancellationToken cancellationToken)
    {
        // An empty id, or an id that belongs to a task of another type, yields null rather than an
        // exception.
        if (taskId == Guid.Empty)
        {
            return null;
        }

        await using var db = await _mainDbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var task = await db.Tasks
            .AsNoTracking()
            .FirstOrDefaultAsync(
                x => x.Id == taskId && x.TaskType == AtlasTaskTypes.GeoTriangulate,
                cancellationToken)
            .ConfigureAwait(false);
        if (task is null)
        {
            return null;
        }

        // The payload is enriched from the gating state only when it parses; when it does not
        // parse, a result is still returned with a null payload.
        var payload = SafeParse(task.PayloadJson);
        if (payload is not null)
        {
            var state = await _geoGate.GetGatingStateAsync(db, cancellationToken).ConfigureAwait(false);
            _geoGate.EnrichPayload(state, payload);
        }

        var hopTarget = await LoadHopTargetForTaskAsync(db, task, payload, cancellationToken).ConfigureAwait(false);
        var measurementsQuery = db.AtlasProbeRipeMeasurements
            .AsNoTracking()
            .Where(x => x.TaskId == taskId);
        var works = new List<AtlasProbeRipeMeasurementEntity>();
        var evaluations = new List<AtlasProbeRipeMeasurementEntity>();
        // Rows are read in MeasurementId order and split by IsEvaluation, so both lists keep that
        // order.
        foreach (var row in await measurementsQuery
                     .OrderBy(x => x.MeasurementId)
                     .ToListAsync(cancellationToken)
                     .ConfigureAwait(false))
        {
            if (AtlasRipeMeasurementKind.IsEvaluation(row.MeasurementKind))
            {
                evaluations.Add(row);
            }
            else
            {
                works.Add(row);
            }
        }

        return new AtlasGeoTriangulateTaskDetailsResult(task, payload, hopTarget, works, evaluations);
    }

    /// <inheritdoc />
    public async Task ClearGeoTaskHistoryAsync(CancellationToken cancellationToken)
    {
        await using var db = await _mainDbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Measurement rows are found through the ids of every task of this type and removed before
        // the tasks themselves. Both removals are persisted by the single SaveChangesAsync, which
        // runs only when tasks were found.
        var taskIds = await db.Tasks
            .Where(x => x.TaskType == AtlasTaskTypes.GeoTriangulate)
            .Select(x => x.Id)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (taskIds.Count > 0)
        {
            var rows = await db.AtlasProbeRipeMeasurements
                .Where(x => taskIds.Contains(x.TaskId))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            if (rows.Count > 0)
            {
                db.AtlasProbeRipeMeasurements.RemoveRange(rows);
            }
        }

        var all = await db.Tasks
            .Where(x => x.TaskType == AtlasTaskTypes.GeoTriangulate)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (all.Count > 0)
        {
            db.Tasks.RemoveRange(all);
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every payload read in this class goes through Deserialize; what comes back for null or
    /// malformed JSON depends on that method.
    /// </summary>
    private static AtlasGeoTriangulateTaskPayload? SafeParse(string? json) =>
        AtlasGeoTriangulateTaskPayload.Deserialize(json);
}
