/*
 * Drives the RIPE Atlas stage of a geo-triangulation task for a POP, keeping its state in two
 * places: a workflow status string inside the task's JSON payload, and a measurement row of
 * PopGeoBootstrap purpose. EnsureStartedAsync checks the task and the POP's representative agent,
 * then finds or creates that measurement and marks the workflow "running".
 * TryAdvanceRunningBootstrapsAsync later picks up "running" tasks and hands each id to
 * TryAdvanceAsync, capped by how many Queued or Polling bootstrap measurements already exist. The
 * helpers below move a task to "complete", "failed", "skipped" or a deferred "pending" state. They
 * also keep the measurement row's status, RIPE measurement id and completion time in step with the
 * task.
 */
using System;
using System.Linq;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasPopRipeBootstrapService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    AtlasConfig atlasConfig,
    IRipeAtlasMeasurementClient measurementClient,
    IAtlasRipeProbeCatalogCache probeCatalogCache,
    IAtlasGeoReferenceMutationService geoReferenceMutation,
    IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
    IAtlasTriangulationContributorBestRttService contributorBestRtt,
    ILogger<AtlasPopRipeBootstrapService> logger) : IAtlasPopRipeBootstrapService
{
    /// <summary>
    /// Returns without writing anything if the task is missing, is another task type, or has an
    /// unreadable payload. Otherwise it writes "skipped" or "failed" to the payload, or records the
    /// measurement and moves the workflow to "running".
    /// </summary>
    public async Task EnsureStartedAsync(Guid popId, Guid agentId, Guid geoTriangulateTaskId, CancellationToken cancellationToken = default)
    {
        if (popId == Guid.Empty)
            throw new ArgumentException("popId is required.", nameof(popId));
        if (agentId == Guid.Empty)
            throw new ArgumentException("agentId is required.", nameof(agentId));
        if (geoTriangulateTaskId == Guid.Empty)
            throw new ArgumentException("geoTriangulateTaskId is required.", nameof(geoTriangulateTaskId));

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var task = await db.Tasks.FirstOrDefaultAsync(x => x.Id == geoTriangulateTaskId, cancellationToken).ConfigureAwait(false);
        // The Tasks table holds other task types, so the type string is checked before the payload
        // is parsed as a triangulation payload.
        if (task is null || task.TaskType != "atlas.geo.triangulate")
            return;

        AtlasGeoTriangulateTaskPayload payload;
        try
        {
            payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
        }
        catch (InvalidOperationException)
        {
            return;
        }

        // This check runs before the terminal-status check, so with RIPE unconfigured even a
        // "complete" or "failed" task is rewritten as "skipped".
        if (!atlasConfig.IsRipeConfigured)
        {
            await PersistBootstrapStatusAsync(db, task, payload, "skipped", cancellationToken).ConfigureAwait(false);
            return;
        }

        // Only "complete", "failed" and "skipped" stop here. A task already "running" or "pending"
        // goes on to find-or-create, which reuses the measurement id stored in its payload.
        if (IsTerminalBootstrapStatus(payload.RipeWorkflowStatus))
            return;

        var representative = await AtlasPopPathTracePlanService.TryResolveRepresentativeAsync(db, popId, cancellationToken).ConfigureAwait(false);
        // A representative whose public IPv4 the policy rejects cannot be a RIPE target, so the
        // bootstrap is skipped rather than failed.
        if (representative is null || !RipeAtlasTargetIpv4Policy.IsPublicRoutable(representative.PublicIpv4))
        {
            await PersistBootstrapStatusAsync(db, task, payload, "skipped", cancellationToken).ConfigureAwait(false);
            return;
        }

        var measurement = await FindOrCreateInFlightMeasurementAsync(db, payload, representative.AgentId, representative.PublicIpv4, cancellationToken)
            .ConfigureAwait(false);
        if (measurement is null)
        {
            await PersistBootstrapStatusAsync(db, task, payload, "failed", cancellationToken).ConfigureAwait(false);
            return;
        }

        // WithRipeRecovery receives the discovery and refinement ids already in the payload, so a
        // restart keeps earlier progress while pointing at this measurement.
        payload = payload
            .WithRipeRecovery(measurement.Id, payload.DiscoveryMsmId, payload.RefinementMsmId, payload.Refinement2MsmId, payload.Refinement3MsmId)
            .WithRipeWorkflow("running", measurement.Id);
        task.PayloadJson = payload.ToJson();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns how many tasks were advanced. Example: maxParallel 4 with 3 bootstrap measurements
    /// Queued or Polling leaves 1 slot, so at most one task is advanced. With RIPE unconfigured it
    /// returns 0 before maxParallel is validated, so a zero or negative value does not throw in
    /// that case.
    /// </summary>
    public async Task<int> TryAdvanceRunningBootstrapsAsync(int maxParallel, CancellationToken cancellationToken = default)
    {
        if (!atlasConfig.IsRipeConfigured)
            return 0;

        if (maxParallel <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxParallel));

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var runningCount = await db.AtlasRipeMeasurements.AsNoTracking()
            .CountAsync(
                x => x.DeletedAt == null
                     && x.PurposeKind == AtlasRipeMeasurementPurposeKind.PopGeoBootstrap
                     && (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued
                         || x.StatusKind == AtlasRipeMeasurementStatusKind.Polling),
                cancellationToken)
            .ConfigureAwait(false);

        // Math.Max keeps slots at zero when more measurements are in flight than maxParallel
        // allows.
        var slots = Math.Max(0, maxParallel - runningCount);
        if (slots == 0)
            return 0;

        // The RIPE workflow status lives inside the JSON payload, so every running triangulation
        // task is loaded, oldest first by StartedAt or else CreatedAt. The payloads are then
        // filtered in memory.
        var candidates = await db.Tasks.AsNoTracking()
            .Where(t => t.TaskType == "atlas.geo.triangulate" && t.Status == AlreLioTaskStatus.Running)
            .OrderBy(t => t.StartedAt ?? t.CreatedAt)
            .Select(t => new { t.Id, t.PayloadJson })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var running = new List<Guid>();
        foreach (var candidate in candidates)
        {
            if (running.Count >= slots)
                break;

            // A candidate with a malformed payload is silently passed over and does not use up a
            // slot.
            try
            {
                var queuedPayload = AtlasGeoTriangulateTaskPayload.Deserialize(candidate.PayloadJson);
                if (string.Equals(queuedPayload.RipeWorkflowStatus, "running", StringComparison.Ordinal))
                    running.Add(candidate.Id);
            }
            catch (InvalidOperationException)
            {
            }
        }

        if (running.Count == 0)
            return 0;

        // The selected tasks are advanced concurrently, each given only its id, and the call waits
        // for all of them before returning the count.
        await Task.WhenAll(running.Select(id => TryAdvanceAsync(id, cancellationToken))).ConfigureAwait(false);
        return running.Count;
    }

    public Task TryAdvanceTaskAsync(Guid geoTriangulateTaskId, CancellationToken cancellationToken = default) =>
        TryAdvanceAsync(geoTriangulateTaskId, cancellationToken);

    /// <summary>
    /// An unconfigured RIPE setup counts as finished, so callers waiting on this stage do not wait
    /// on a workflow that will never run.
    /// </summary>
    public bool IsRipeWorkflowFinished(AtlasGeoTriangulateTaskPayload payload)
    {
        if (!atlasConfig.IsRipeConfigured)
            return true;

        return IsTerminalBootstrapStatus(payload.RipeWorkflowStatus);
    }

    /// <summary>
    /// Finds every agent mapped to the POP through mesh profiles. It then soft-deletes and fails
    /// their Queued or Polling bootstrap measurements. Task payloads are not touched here.
    /// </summary>
    public async Task CancelInFlightBootstrapForPopAsync(Guid popId, CancellationToken cancellationToken = default)
    {
        if (popId == Guid.Empty)
            throw new ArgumentException("popId is required.", nameof(popId));

        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var agentIds = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.IdAtlasPop == popId)
            .Select(x => x.IdAgent)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (agentIds.Count == 0)
            return;

        var now = DateTime.UtcNow;
        var inFlight = await db.AtlasRipeMeasurements
            .Where(x => x.DeletedAt == null
                        && x.PurposeKind == AtlasRipeMeasurementPurposeKind.PopGeoBootstrap
                        && x.IdAgent != null
                        && agentIds.Contains(x.IdAgent.Value)
                        && (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued
                            || x.StatusKind == AtlasRipeMeasurementStatusKind.Polling))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var row in inFlight)
        {
            // Setting DeletedAt takes the row out of the running-slot count and the find-or-create
            // lookups, which all filter on DeletedAt being null.
            row.DeletedAt = now;
            row.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
            row.CompletedAtUtc = now;
        }

        // Saving happens only when at least one row changed.
        if (inFlight.Count > 0)
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Lookup order: first the measurement id stored in the payload, if it is non-deleted and of
    /// bootstrap purpose, whatever its status. Next, the newest Queued or Polling row for the same
    /// agent and trimmed target. Failing both, a new Queued row is inserted and saved at once, so
    /// its id exists before the payload refers to it.
    /// </summary>
    private async Task<AtlasRipeMeasurementEntity?> FindOrCreateInFlightMeasurementAsync(
        AlreLioDbContext db,
        AtlasGeoTriangulateTaskPayload payload,
        Guid agentId,
        string targetIpv4,
        CancellationToken cancellationToken)
    {
        // The target is trimmed once, so the stored value and the in-flight match use the same
        // form.
        var normalizedTarget = targetIpv4.Trim();

        AtlasRipeMeasurementEntity? measurement = null;
        if (payload.IdAtlasRipeMeasurement is { } measurementId && measurementId != Guid.Empty)
        {
            measurement = await db.AtlasRipeMeasurements
                .FirstOrDefaultAsync(
                    x => x.Id == measurementId
                         && x.DeletedAt == null
                         && x.PurposeKind == AtlasRipeMeasurementPurposeKind.PopGeoBootstrap,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        if (measurement is null)
        {
            measurement = await db.AtlasRipeMeasurements
                .Where(x => x.DeletedAt == null
                            && x.PurposeKind == AtlasRipeMeasurementPurposeKind.PopGeoBootstrap
                            && x.IdAgent == agentId
                            && x.TargetIpv4 == normalizedTarget
                            && (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued
                                || x.StatusKind == AtlasRipeMeasurementStatusKind.Polling))
                .OrderByDescending(x => x.CreatedAtUtc)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        if (measurement is not null)
            return measurement;

        var now = DateTime.UtcNow;
        measurement = new AtlasRipeMeasurementEntity
        {
            Id = Guid.NewGuid(),
            PurposeKind = AtlasRipeMeasurementPurposeKind.PopGeoBootstrap,
            TargetIpv4 = normalizedTarget,
            IdAgent = agentId,
            StatusKind = AtlasRipeMeasurementStatusKind.Queued,
            CreatedAtUtc = now
        };

        db.AtlasRipeMeasurements.Add(measurement);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return measurement;
    }

    /// <summary>
    /// Uses its own context and returns quietly if either the task or the measurement is gone. The
    /// payload is rebuilt from the argument rather than reloaded, so it replaces whatever the task
    /// row held. The measurement moves to Polling.
    /// </summary>
    private async Task SaveWorkflowProgressAsync(
        Guid geoTriangulateTaskId,
        Guid measurementId,
        AtlasGeoTriangulateTaskPayload payload,
        AtlasRipeHopGeoWorkflowResume progress,
        CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var task = await db.Tasks.FirstOrDefaultAsync(x => x.Id == geoTriangulateTaskId, cancellationToken).ConfigureAwait(false);
        var measurement = await db.AtlasRipeMeasurements.FirstOrDefaultAsync(x => x.Id == measurementId, cancellationToken).ConfigureAwait(false);
        if (task is null || measurement is null)
            return;

        var updatedPayload = payload
            .WithRipeRecovery(measurementId, progress.DiscoveryMsmId, progress.RefinementMsmId, progress.Refinement2MsmId, progress.Refinement3MsmId)
            .WithRipeWorkflow("running", measurementId);
        task.PayloadJson = updatedPayload.ToJson();

        measurement.StatusKind = AtlasRipeMeasurementStatusKind.Polling;
        // ??= keeps the first submission time across repeated progress saves, while MsmId always
        // takes the latest RIPE id.
        measurement.SubmittedAtUtc ??= DateTime.UtcNow;
        measurement.MsmId = progress.LatestMsmId;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Prefers the measurement ids in the payload. Failing that, the row's MsmId is used as the
    /// refinement id. Example: no id in the payload and MsmId 0 or null gives null, meaning there
    /// is nothing to resume.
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
            Refinement3MsmId = payload.Refinement3MsmId
        };

        if (resume.HasAnyMsmId)
            return resume;

        if (measurement.MsmId is > 0)
        {
            return new AtlasRipeHopGeoWorkflowResume
            {
                RefinementMsmId = measurement.MsmId.Value
            };
        }

        return null;
    }

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Complete" or a null status is not
    /// terminal.
    /// </summary>
    private static bool IsTerminalBootstrapStatus(string? status) =>
        string.Equals(status, "complete", StringComparison.Ordinal)
        || string.Equals(status, "failed", StringComparison.Ordinal)
        || string.Equals(status, "skipped", StringComparison.Ordinal);

    /// <summary>
    /// Passes default where the running and complete paths pass the measurement id. Used for
    /// "skipped" and "failed" outcomes decided before a measurement is tracked.
    /// </summary>
    private static async Task PersistBootstrapStatusAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        AtlasGeoTriangulateTaskPayload payload,
        string ripeBootstrapStatus,
        CancellationToken cancellationToken)
    {
        task.PayloadJson = payload
            .WithRipeWorkflow(ripeBootstrapStatus, default)
            .ToJson();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// If the payload refers to a measurement, that row is failed first. The task is then saved as
    /// "skipped".
    /// </summary>
    private async Task MarkBootstrapSkippedAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        AtlasGeoTriangulateTaskPayload payload,
        CancellationToken cancellationToken)
    {
        if (payload.IdAtlasRipeMeasurement is { } measurementId)
            await FailMeasurementAsync(db, measurementId, cancellationToken).ConfigureAwait(false);

        task.PayloadJson = payload
            .WithRipeWorkflow("skipped", default)
            .ToJson();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fails the measurement and sets "pending", which is not terminal, so a later
    /// EnsureStartedAsync starts the workflow again. Rescheduling is handed to
    /// DeferForRipeDailyQuota with the current UTC time.
    /// </summary>
    private static async Task DeferGeoTriangulationTaskForRipeDailyQuotaAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        AtlasGeoTriangulateTaskPayload payload,
        Guid measurementId,
        CancellationToken cancellationToken)
    {
        await FailMeasurementAsync(db, measurementId, cancellationToken).ConfigureAwait(false);
        task.PayloadJson = payload
            .WithRipeWorkflow("pending", default)
            .ToJson();
        AlreLioTaskExecutionScheduling.DeferForRipeDailyQuota(task, DateTime.UtcNow, null);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An empty measurement id is ignored. With a null payload only the measurement is failed, and
    /// the task row is left unchanged.
    /// </summary>
    private async Task MarkBootstrapFailedAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        AtlasGeoTriangulateTaskPayload? payload,
        Guid? measurementId,
        CancellationToken cancellationToken)
    {
        if (measurementId is { } measurementGuid && measurementGuid != Guid.Empty)
            await FailMeasurementAsync(db, measurementGuid, cancellationToken).ConfigureAwait(false);

        if (payload is not null)
        {
            task.PayloadJson = payload
                .WithRipeWorkflow("failed", default)
                .ToJson();
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Matches by id alone, regardless of purpose or soft deletion, and saves at once. A missing
    /// row is a no-op.
    /// </summary>
    private static async Task FailMeasurementAsync(AlreLioDbContext db, Guid measurementId, CancellationToken cancellationToken)
    {
        var measurement = await db.AtlasRipeMeasurements.FirstOrDefaultAsync(x => x.Id == measurementId, cancellationToken).ConfigureAwait(false);
        if (measurement is null)
            return;

        measurement.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
        measurement.CompletedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// These three exception types count as RIPE communication failures;
    /// MapRipeCommunicationFailureReason gives the text shown for each.
    /// </summary>
    private static bool IsRipeCommunicationFailure(Exception ex) =>
        ex is HttpRequestException
        or System.Text.Json.JsonException
        or RipeAtlasMeasurementFailedException;

    /// <summary>
    /// Salvages a failed run if any probe samples can still be stored. It needs an API key, gathers
    /// candidate RIPE ids from the measurement row and the failure text, and re-reads the payload
    /// from the task row. If at least one sample is persisted, the measurement becomes Completed
    /// and the workflow "complete". Otherwise it returns false and saves nothing.
    /// </summary>
    private async Task<bool> TryRecoverPopBootstrapFromPartialWorkflowAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        AtlasGeoTriangulateTaskPayload payload,
        Guid measurementId,
        Guid popId,
        Guid agentId,
        string targetIpv4,
        string? failureReason,
        CancellationToken cancellationToken)
    {
        var token = atlasConfig.ResolveRipeApiKey();
        if (string.IsNullOrWhiteSpace(token))
            return false;

        var measurement = await db.AtlasRipeMeasurements
            .FirstOrDefaultAsync(x => x.Id == measurementId, cancellationToken)
            .ConfigureAwait(false);

        var candidateMsmIds = new List<int>();
        if (measurement?.MsmId is > 0)
            candidateMsmIds.Add(measurement.MsmId.Value);

        // The id parsed from the failure text is added even if it equals the row's MsmId, so the
        // list can hold the same id twice.
        if (TryParseMeasurementIdFromFailureReason(failureReason, out var parsedMsmId))
            candidateMsmIds.Add(parsedMsmId);

        var latestPayload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
        var persisted = await AtlasRipeTriangulationSamplePersistence.TryPersistPopProbeSamplesFromWorkflowMsmsAsync(
                measurementClient,
                new RipeAtlasCredentials(token),
                db,
                geoReferenceMutation,
                triangulationRttSampleStore,
                contributorBestRtt,
                probeCatalogCache,
                latestPayload,
                popId,
                agentId,
                targetIpv4,
                measurementId,
                candidateMsmIds,
                cancellationToken)
            .ConfigureAwait(false);

        if (persisted <= 0)
            return false;

        if (measurement is not null)
        {
            measurement.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
            measurement.CompletedAtUtc = DateTime.UtcNow;
        }

        task.PayloadJson = latestPayload
            .WithRipeWorkflow("complete", measurementId)
            .ToJson();

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Looks only at the first "measurement " (case-insensitive) and the digits right after it.
    /// Example: "RIPE Atlas measurement 12345 failed" gives 12345. "measurement abc", "measurement
    /// 0" or digits beyond int range return false, with msmId left at 0 or the parsed value.
    /// </summary>
    internal static bool TryParseMeasurementIdFromFailureReason(string? failureReason, out int msmId)
    {
        msmId = 0;
        if (string.IsNullOrWhiteSpace(failureReason))
            return false;

        var idx = failureReason.IndexOf("measurement ", StringComparison.OrdinalIgnoreCase);
        if (idx < 0)
            return false;

        idx += "measurement ".Length;
        var end = idx;
        while (end < failureReason.Length && char.IsDigit(failureReason[end]))
            end++;

        return end > idx
               && int.TryParse(failureReason.AsSpan(idx, end - idx), out msmId)
               && msmId > 0;
    }

    /// <summary>
    /// A measurement-failed exception keeps its own message. Network and JSON errors get fixed
    /// text, and any other exception gets a general retry message.
    /// </summary>
    private static string MapRipeCommunicationFailureReason(Exception ex) =>
        ex is RipeAtlasMeasurementFailedException measurementFailed
            ? measurementFailed.Message
            : ex is HttpRequestException
                ? "RIPE Atlas API could not be reached. Check outbound HTTPS to atlas.ripe.net."
                : ex is System.Text.Json.JsonException
                    ? "RIPE Atlas returned an unexpected response. Try again later."
                    : "RIPE Atlas communication failed. Try again later.";
}
