/*
 * Resumes the RIPE Atlas ping workflow that bootstraps a POP's position. It is driven by a geo
 * triangulation task whose payload carries the workflow state. TryAdvanceAsync loads the task and
 * its RIPE measurement row, runs discovery and refinement with resume state and with a progress
 * callback that saves through its own context, then stores the probe samples for the POP and marks
 * both the measurement and the workflow complete. Because the callback writes the task elsewhere,
 * the task entity is reloaded before any write on this context.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasPopRipeBootstrapService
{
    /// <summary>
    /// Runs (or resumes) the RIPE workflow of a task whose bootstrap is "running": pings the POP's
    /// representative address, stores the probe samples for the POP and moves the workflow to
    /// "complete". Quota exhaustion defers the task; RIPE failures salvage what was measured or fail
    /// the bootstrap.
    /// </summary>
    private async Task TryAdvanceAsync(Guid geoTriangulateTaskId, CancellationToken cancellationToken)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var task = await db.Tasks.FirstOrDefaultAsync(x => x.Id == geoTriangulateTaskId, cancellationToken).ConfigureAwait(false);
        // A missing task or a task of another type is ignored without change.
        if (task is null || task.TaskType != "atlas.geo.triangulate")
            return;

        AtlasGeoTriangulateTaskPayload payload;
        try
        {
            payload = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson);
        }
        catch (InvalidOperationException)
        {
            // An unreadable payload leaves the task as it is.
            return;
        }

        // Only the value "running" proceeds; "complete" or any other state returns without change,
        // which makes repeated calls harmless once the workflow has finished.
        if (!string.Equals(payload.RipeWorkflowStatus, "running", StringComparison.Ordinal))
            return;

        // An unconfigured RIPE setup or a blank key marks the bootstrap skipped, not failed.
        var apiKey = atlasConfig.IsRipeConfigured ? atlasConfig.ResolveRipeApiKey() : null;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            await MarkBootstrapSkippedAsync(db, task, payload, cancellationToken).ConfigureAwait(false);
            return;
        }

        // A soft-deleted measurement counts as missing.
        var measurement = payload.IdAtlasRipeMeasurement is { } id
            ? await db.AtlasRipeMeasurements.FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null, cancellationToken).ConfigureAwait(false)
            : null;
        var popId = payload.IdAtlasPop ?? Guid.Empty;
        // The measurement's agent wins over the payload's; Guid.Empty marks that neither has one.
        var agentId = measurement?.IdAgent ?? payload.IdAgent ?? Guid.Empty;
        // A missing measurement, POP or agent fails the bootstrap, because without all three the
        // samples could not be stored.
        if (measurement is null || popId == Guid.Empty || agentId == Guid.Empty)
        {
            await MarkBootstrapFailedAsync(db, task, payload, payload.IdAtlasRipeMeasurement, cancellationToken).ConfigureAwait(false);
            return;
        }

        var measurementId = measurement.Id;
        var targetIpv4 = measurement.TargetIpv4;
        var credentials = new RipeAtlasCredentials(apiKey);
        RipeAtlasPingMeasurementResult result;
        try
        {
            result = await AtlasRipeHopGeoMeasurementWorkflow.RunDiscoveryAndRefinementAsync(
                    measurementClient,
                    probeCatalogCache,
                    credentials,
                    targetIpv4,
                    AtlasRipeHopGeoMeasurementWorkflow.BuildOptions(atlasConfig),
                    AtlasRipeHopGeoPipeline.BuildPollOptions(atlasConfig),
                    BuildWorkflowResume(payload, measurement),
                    (progress, ct) => SaveWorkflowProgressAsync(geoTriangulateTaskId, measurementId, payload, progress, ct),
                    null,
                    null,
                    false,
                    logger,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (RipeAtlasDailyQuotaExceededException)
        {
            // The reload picks up progress the callback saved, so the deferral writes over the
            // latest payload.
            await db.Entry(task).ReloadAsync(cancellationToken).ConfigureAwait(false);
            await DeferGeoTriangulationTaskForRipeDailyQuotaAsync(db, task, payload, measurementId, cancellationToken).ConfigureAwait(false);
            return;
        }
        catch (Exception ex) when (IsRipeCommunicationFailure(ex))
        {
            // Progress saves wrote the task through their own context.
            await db.Entry(task).ReloadAsync(cancellationToken).ConfigureAwait(false);
            // The reason is mapped once and used for both the recovery attempt and the log line.
            var reason = MapRipeCommunicationFailureReason(ex);
            // When the partial workflow can be salvaged, that path finishes the task and nothing
            // is marked failed.
            if (await TryRecoverPopBootstrapFromPartialWorkflowAsync(
                    db, task, payload, measurementId, popId, agentId, targetIpv4, reason, cancellationToken)
                .ConfigureAwait(false))
                return;

            logger.LogWarning("RIPE Atlas POP bootstrap for POP {PopId} failed: {Reason}.", popId, reason);
            // The payload is re-read from the reloaded task so the failure is written over the
            // latest saved progress, not over the copy read at the start.
            await MarkBootstrapFailedAsync(
                    db, task, AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson), measurementId, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Both the task and the measurement may have been written by the callback's context, so
        // both are refreshed before they are changed here.
        await db.Entry(task).ReloadAsync(cancellationToken).ConfigureAwait(false);
        await db.Entry(measurement).ReloadAsync(cancellationToken).ConfigureAwait(false);
        await AtlasRipeTriangulationSamplePersistence.PersistPopProbeSamplesAsync(
                db,
                geoReferenceMutation,
                triangulationRttSampleStore,
                contributorBestRtt,
                popId,
                agentId,
                targetIpv4,
                measurementId,
                result.Samples,
                probeCatalogCache,
                credentials,
                cancellationToken)
            .ConfigureAwait(false);

        // Stores the RIPE measurement id returned by the workflow.
        measurement.MsmId = result.MsmId;
        measurement.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
        measurement.CompletedAtUtc = DateTime.UtcNow;
        // Re-read from the reloaded JSON so the progress fields the callback stored are kept next
        // to the "complete" state.
        task.PayloadJson = AtlasGeoTriangulateTaskPayload.Deserialize(task.PayloadJson)
            .WithRipeWorkflow("complete", measurementId)
            .ToJson();
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
