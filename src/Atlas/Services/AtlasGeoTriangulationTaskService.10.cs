/*
 * Runs one scheduling pass for hop geo triangulation tasks: it counts running hop tasks, turns the
 * remainder of maxParallel into free slots, and picks the oldest due pending tasks whose payload
 * is a hop payload. Each picked task gets its own context. A non-operator task whose hop already
 * has a registered complete estimate is marked Completed without being claimed. Every other task
 * is claimed, its hop is marked in progress, and it is then started without awaiting through
 * ExecuteTrackedHopTaskAsync.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Starts concurrent workers for pending hop <see cref="AlreLioTaskEntity">geo triangulation tasks</see> up to the configured limit.
/// </summary>
public sealed partial class AtlasGeoTriangulationTaskService : IAtlasGeoTriangulationTaskService
{
    /// <inheritdoc />
    public async Task<int> RunReadyTasksAsync(int maxParallel, CancellationToken cancellationToken)
    {
        // This check runs before maxParallel is validated, so a non-positive value is not rejected
        // while RIPE is unconfigured.
        if (!_atlasCatalogue.IsRipeConfigured)
        {
            return 0;
        }

        if (maxParallel <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxParallel));
        }

        List<Guid> toClaim;
        await using (var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false))
        {
            // Running hop tasks are found by a substring match on the raw payload JSON, so this
            // only works while the payload is serialized with exactly that property text.
            var activeCount = await db.Tasks.AsNoTracking()
                .Where(t => t.TaskType == "atlas.geo.triangulate"
                    && t.Status == AlreLioTaskStatus.Running
                    && t.PayloadJson!.Contains("\"TargetKind\":\"traceroute_hop\""))
                .CountAsync(cancellationToken)
                .ConfigureAwait(false);
            // For example, maxParallel 4 with 3 running gives 1 slot, and with 5 running Math.Max
            // clamps the result to 0.
            var slots = Math.Max(0, maxParallel - activeCount);
            if (slots == 0)
            {
                return 0;
            }

            var pending = db.Tasks.AsNoTracking()
                .Where(t => t.TaskType == "atlas.geo.triangulate" && t.Status == AlreLioTaskStatus.Pending);
            // Four times the slot count is fetched because the hop-payload filter runs in memory.
            // With 2 slots, up to 8 oldest due rows are read and the first 2 hop payloads are
            // kept; if fewer match in that window, fewer start this pass.
            var candidates = await AlreLioTaskExecutionScheduling.WhereDueForExecution(pending, DateTime.UtcNow)
                .OrderBy(t => t.CreatedAt)
                .Select(t => new { t.Id, t.PayloadJson })
                .Take(slots * 4)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            toClaim = candidates
                .Where(t => IsHopPayloadJson(t.PayloadJson))
                .Take(slots)
                .Select(t => t.Id)
                .ToList();
        }

        if (toClaim.Count == 0)
        {
            return 0;
        }

        // One timestamp is shared by skip completions, claims and hop in-progress marks in this
        // pass.
        var claimedAt = DateTime.UtcNow;
        var tasksToExecute = new List<Guid>(toClaim.Count);
        foreach (var pendingId in toClaim)
        {
            // A fresh context per task keeps tracked entities and failures from one task out of
            // the next.
            await using var claimDb = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            var pendingRow = await claimDb.Tasks
                .FirstOrDefaultAsync(t => t.Id == pendingId, cancellationToken)
                .ConfigureAwait(false);
            if (pendingRow?.PayloadJson is { } pendingPayloadJson)
            {
                try
                {
                    var p = AtlasGeoTriangulateTaskPayload.Deserialize(pendingPayloadJson);
                    // Operator-triggered tasks bypass the skip, so they run even when a complete
                    // estimate exists.
                    if (!string.IsNullOrWhiteSpace(p.TargetIpv4)
                        && !string.Equals(p.Trigger, "operator", StringComparison.Ordinal)
                        && await AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimateForHopAsync(
                            claimDb,
                            p.TargetIpv4.Trim(),
                            p.IdAtlasTracerouteHopGeo,
                            cancellationToken).ConfigureAwait(false))
                    {
                        var geoRow = await AtlasHopDeviceGeoRules.ResolveHopGeoRowAsync(
                            claimDb,
                            p.TargetIpv4.Trim(),
                            p.IdAtlasTracerouteHopGeo,
                            cancellationToken).ConfigureAwait(false);
                        if (geoRow is not null)
                        {
                            var geoWriteTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(
                                claimDb,
                                geoRow,
                                cancellationToken).ConfigureAwait(false);
                            // The geo row is updated with claimedAt and saved by the same
                            // SaveChangesAsync that completes the task.
                            AtlasHopDeviceGeoRules.PromoteRefinementInProgressUnlessRegisteredComplete(
                                geoRow,
                                geoWriteTarget,
                                claimedAt);
                        }

                        // Skipped tasks are completed directly, never claimed or executed, and are
                        // not counted in the return value.
                        pendingRow.Status = AlreLioTaskStatus.Completed;
                        pendingRow.CompletedAt = claimedAt;
                        pendingRow.ErrorMessage = null;
                        await claimDb.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    // If the skip check throws, it is only logged at Debug level and the task
                    // falls through to the normal claim path.
                    _logger.LogDebug(
                        ex,
                        "Atlas hop geo task {TaskId} could not evaluate registered-complete skip before claim.",
                        pendingId);
                }
            }

            // A failed claim drops the task for this pass without starting it.
            if (!await TryClaimPendingTaskAsync(claimDb, pendingId, claimedAt, cancellationToken).ConfigureAwait(false))
            {
                continue;
            }

            try
            {
                // The row is read again after the claim so the payload comes from the claimed
                // state.
                var claimedTask = await claimDb.Tasks.AsNoTracking()
                    .FirstOrDefaultAsync(t => t.Id == pendingId, cancellationToken)
                    .ConfigureAwait(false);
                if (claimedTask?.PayloadJson is { } payloadJson)
                {
                    var payload = AtlasGeoTriangulateTaskPayload.Deserialize(payloadJson);
                    if (!string.IsNullOrWhiteSpace(payload.TargetIpv4))
                    {
                        await AtlasHopDeviceGeoRules.MarkHopInProgressIfPendingAsync(
                            claimDb,
                            payload.TargetIpv4,
                            payload.IdAtlasTracerouteHopGeo,
                            claimedAt,
                            cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure to mark the hop is only logged, and the task is still executed.
                _logger.LogDebug(
                    ex,
                    "Atlas hop geo task {TaskId} could not mark hop in progress before execution.",
                    pendingId);
            }

            tasksToExecute.Add(pendingId);
        }

        if (tasksToExecute.Count == 0)
        {
            return 0;
        }

        foreach (var taskId in tasksToExecute)
        {
            // The task is deliberately not awaited, so this method returns while the workers keep
            // running under the caller's token.
            _ = ExecuteTrackedHopTaskAsync(taskId, cancellationToken);
        }

        return tasksToExecute.Count;
    }
}
