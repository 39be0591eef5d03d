/*
 * Moves hop-geolocation measurement jobs from Queued or Polling to a final state. Each pass loads
 * the oldest jobs that are not soft-deleted, capped at RipeMaxConcurrentMeasurements. A job is
 * closed at once if its hop already has a registered complete estimate. Otherwise it is submitted
 * as a new discovery and refinement run when it has no MSM id and submission is allowed, or polled
 * by MSM id. Result handling (ApplyHopGeoResultAsync and the probe-sample persistence) opens its
 * own DbContext and reloads the job by id instead of using the loop's context.
 * RipeAtlasMeasurementFailedException marks a job Failed and the loop goes on; any other exception
 * leaves the loop.
 */
using System.Linq.Expressions;
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using MsmEntity = AlreLio.Shared.Persistence.Atlas.AtlasRipeMeasurementEntity;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasRipeHopGeolocationOrchestrator
{
    /// <inheritdoc />
    public Task<int> ResumePollingHopGeoMeasurementsAsync(CancellationToken cancellationToken = default)
        => ResumePollingHopGeoMeasurementsAsync(submitMissingMeasurements: false, cancellationToken);

    /// <inheritdoc />
    public async Task<int> ProcessActiveMeasurementsAsync(CancellationToken cancellationToken = default)
        => await ResumePollingHopGeoMeasurementsAsync(submitMissingMeasurements: true, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Shared body of both public entry points: ResumePollingHopGeoMeasurementsAsync only polls
    /// jobs that already have an MSM id, while ProcessActiveMeasurementsAsync also submits jobs
    /// that lack one. The result counts jobs whose submit or poll call returned without throwing;
    /// jobs closed early or failed are not counted.
    /// </summary>
    private async Task<int> ResumePollingHopGeoMeasurementsAsync(
        bool submitMissingMeasurements,
        CancellationToken cancellationToken)
    {
        // Without RIPE configuration nothing is read or changed and the count is 0.
        if (!_atlasConfig.IsRipeConfigured)
        {
            return 0;
        }

        var apiKey = _atlasConfig.ResolveRipeApiKey();
        // A blank or whitespace-only key also returns 0, so no credentials are built from an empty
        // key.
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return 0;
        }

        var credentials = new RipeAtlasCredentials(apiKey);
        // Built once per pass and shared by every job in the batch.
        var pollOptions = AtlasRipeHopGeoPipeline.BuildPollOptions(_atlasConfig);
        var processed = 0;

        // The jobs below are tracked by this context, so setting StatusKind or CompletedAtUtc on
        // them and calling SaveChangesAsync writes them back.
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Soft-deleted rows are skipped, and Take caps the batch size. For example, with a limit
        // of 5 and 8 waiting jobs, only the 5 with the earliest CreatedAtUtc are handled this
        // pass. A limit of 0 yields an empty batch.
        var pending = await db.AtlasRipeMeasurements
            .Where(x =>
                x.DeletedAt == null
                && x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeolocation
                && (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued
                    || x.StatusKind == AtlasRipeMeasurementStatusKind.Polling))
            .OrderBy(x => x.CreatedAtUtc)
            .Take(_atlasConfig.RipeMaxConcurrentMeasurements)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var job in pending)
        {
            // Cancellation is checked between jobs. Status changes already saved for earlier jobs
            // stay in place.
            cancellationToken.ThrowIfCancellationRequested();

            AtlasTracerouteHopGeoEntity? hop = null;
            if (job.IdAtlasTracerouteHopGeo.HasValue)
            {
                // The linked hop row is preferred. AsNoTracking keeps this read-only copy out of
                // later saves.
                hop = await db.AtlasTracerouteHopGeos
                    .AsNoTracking()
                    .FirstOrDefaultAsync(
                        x => x.Id == job.IdAtlasTracerouteHopGeo.Value,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Falls back to matching HopIp against the job's target when the job has no link or
            // the linked row is not found.
            hop ??= await db.AtlasTracerouteHopGeos
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.HopIp == job.TargetIpv4, cancellationToken)
                .ConfigureAwait(false);

            // If the geo write target already has a registered complete estimate, the job is
            // closed as Completed without contacting RIPE Atlas. Such jobs do not add to the
            // returned count.
            if (hop is not null
                && AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(
                    await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken).ConfigureAwait(false)))
            {
                job.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
                job.CompletedAtUtc = DateTime.UtcNow;
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                continue;
            }

            // An MSM id of 0 or below counts the same as none. In poll-only mode these jobs are
            // left untouched, so they stay Queued or Polling until a pass that may submit them.
            if (job.MsmId is null or <= 0)
            {
                if (!submitMissingMeasurements)
                {
                    continue;
                }

                try
                {
                    await SubmitHopGeoMeasurementAsync(
                        db,
                        job,
                        credentials,
                        pollOptions,
                        cancellationToken).ConfigureAwait(false);
                    // Counted only when the submit call returns normally.
                    processed++;
                }
                catch (RipeAtlasMeasurementFailedException ex)
                {
                    // The job becomes Failed with the exception message logged, and the loop moves
                    // to the next job.
                    await FailHopGeoMeasurementAsync(db, job, ex.Message, cancellationToken).ConfigureAwait(false);
                }

                continue;
            }

            try
            {
                await FetchHopGeoMeasurementResultsAsync(
                    db,
                    job,
                    credentials,
                    pollOptions,
                    cancellationToken).ConfigureAwait(false);
                // Counted only when polling returns normally.
                processed++;
            }
            catch (RipeAtlasMeasurementFailedException ex)
            {
                await FailHopGeoMeasurementAsync(db, job, ex.Message, cancellationToken).ConfigureAwait(false);
            }
        }

        return processed;
    }

    /// <summary>
    /// Sets the job to Polling and saves before marking the hop in progress and waiting on the
    /// client. jobId and hopGeoId are copied out because both callbacks reload the job by id in
    /// their own contexts rather than using this context's entity.
    /// </summary>
    private async Task FetchHopGeoMeasurementResultsAsync(
        AlreLioDbContext db,
        MsmEntity job,
        RipeAtlasCredentials credentials,
        RipeAtlasMeasurementPollOptions pollOptions,
        CancellationToken cancellationToken)
    {
        var msmId = job.MsmId.GetValueOrDefault();
        // This guard throws ArgumentException, which the loop does not catch. The loop only calls
        // this method after checking that the MSM id is positive.
        if (msmId <= 0)
        {
            throw new ArgumentException("MSM id is required.", nameof(job));
        }

        var jobId = job.Id;
        var hopGeoId = job.IdAtlasTracerouteHopGeo;

        job.StatusKind = AtlasRipeMeasurementStatusKind.Polling;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        await AtlasHopDeviceGeoRules.MarkHopInProgressIfPendingAsync(
            db,
            job.TargetIpv4,
            hopGeoId,
            DateTime.UtcNow,
            cancellationToken).ConfigureAwait(false);

        // Two callbacks are handed to the client. The first runs ApplyHopGeoResultAsync, which can
        // set the job's final status. The second only stores probe samples with coordinates
        // applied.
        await _measurementClient.WaitForCompletionAsync(
            credentials,
            msmId,
            job.TargetIpv4,
            async (result, ct) => await ApplyHopGeoResultAsync(jobId, hopGeoId, result, ct).ConfigureAwait(false),
            pollOptions,
            async (result, ct) => await PersistHopGeoProbeSamplesForJobAsync(
                    jobId,
                    hopGeoId,
                    result,
                    ct)
                .ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a full discovery and refinement workflow for a job that has no MSM id yet. The job is
    /// saved as Polling first. If the run throws, MsmId is still unset, so a later
    /// ProcessActiveMeasurementsAsync pass picks the job up and submits it again.
    /// </summary>
    private async Task SubmitHopGeoMeasurementAsync(
        AlreLioDbContext db,
        MsmEntity job,
        RipeAtlasCredentials credentials,
        RipeAtlasMeasurementPollOptions pollOptions,
        CancellationToken cancellationToken)
    {
        var jobId = job.Id;
        var hopGeoId = job.IdAtlasTracerouteHopGeo;

        job.StatusKind = AtlasRipeMeasurementStatusKind.Polling;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        var workflowHop = await AtlasRipeHopGeoPipeline.ResolveWorkflowHopAsync(db, hopGeoId, job.TargetIpv4, cancellationToken)
            .ConfigureAwait(false);
        // The hop is marked in progress only when a workflow hop row could be resolved.
        if (workflowHop is not null)
        {
            await AtlasHopDeviceGeoRules
                .MarkHopInProgressIfPendingAsync(db, job.TargetIpv4, hopGeoId, DateTime.UtcNow, cancellationToken)
                .ConfigureAwait(false);
        }

        // The scope is resolved even when workflowHop is null; the search area and the worldwide
        // flag both come from it.
        var scope = await _hopGeoPipeline
            .ResolveRefinementScopeAsync(db, workflowHop, job.TargetIpv4, cancellationToken)
            .ConfigureAwait(false);
        // The reasons only go into the log line. The measurement runs whatever they say. If none
        // of the checks fire (coordinates present, refinement Complete, a search area, no
        // worldwide flag), the generic fallback reason is logged.
        var ripeStartReasons = new List<string>();
        if (workflowHop is null)
        {
            ripeStartReasons.Add("hop geo row is missing in the catalogue");
        }
        else
        {
            var refreshHop = await AtlasHopDeviceGeoRules
                .ResolveGeoWriteTargetAsync(db, workflowHop, cancellationToken)
                .ConfigureAwait(false);
            if (!AtlasHopDeviceGeoRules.HasAppliedCoordinateEstimate(refreshHop))
            {
                ripeStartReasons.Add("no stored hop coordinates are available");
            }

            if (refreshHop.RefinementStatusKind != AtlasHopRefinementStatusKind.Complete)
            {
                // The enum name is lowercased into the text, for example "hop refinement is
                // pending".
                ripeStartReasons.Add($"hop refinement is {refreshHop.RefinementStatusKind.ToString().ToLowerInvariant()}");
            }

            if (scope.RefinementSearchArea is null)
            {
                ripeStartReasons.Add("no refinement search area could be derived from stored RTT samples");
            }
        }
        if (scope.ForceWorldwideDiscovery)
        {
            ripeStartReasons.Add("RTT spread gate requires worldwide discovery");
        }
        if (ripeStartReasons.Count == 0)
        {
            ripeStartReasons.Add("stored data is not sufficient to compute a stable placement");
        }

        _logger.LogInformation(
            "Starting RIPE Atlas hop geo measurement for {TargetIpv4} because {Reason}.",
            job.TargetIpv4,
            string.Join("; ", ripeStartReasons));

        var phaseSampleSaver = _hopGeoPipeline.CreatePhaseSampleSaver(
            jobId,
            hopGeoId,
            job.TargetIpv4,
            credentials,
            null,
            null,
            null);

        // resume and saveProgressAsync are null, so each submission starts the workflow from the
        // beginning. The search area and the worldwide flag come from the scope resolved above.
        var result = await AtlasRipeHopGeoMeasurementWorkflow.RunDiscoveryAndRefinementAsync(
            _measurementClient,
            _probeCatalogCache,
            credentials,
            job.TargetIpv4,
            AtlasRipeHopGeoMeasurementWorkflow.BuildOptions(_atlasConfig),
            pollOptions,
            resume: null,
            saveProgressAsync: null,
            phaseSampleSaver,
            scope.RefinementSearchArea,
            scope.ForceWorldwideDiscovery,
            _logger,
            cancellationToken).ConfigureAwait(false);

        // ??= keeps the first submission time when a job is submitted again after an earlier
        // attempt.
        job.MsmId = result.MsmId;
        job.SubmittedAtUtc ??= DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The MSM id is saved before the result is applied. ApplyHopGeoResultAsync writes the
        // job's final status through its own context, so the job tracked here still holds Polling
        // in memory.
        await ApplyHopGeoResultAsync(jobId, hopGeoId, result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the job Failed and stamps CompletedAtUtc. The hop row is left as it is.
    /// </summary>
    private async Task FailHopGeoMeasurementAsync(
        AlreLioDbContext db,
        MsmEntity job,
        string reason,
        CancellationToken cancellationToken)
    {
        _logger.LogError(
            "RIPE Atlas hop measurement failed for target {TargetIpv4}: {Reason}.",
            job.TargetIpv4,
            reason);

        job.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
        job.CompletedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Callback overload: opens a fresh context and reloads the job by id. If the job row no longer
    /// exists, it returns without storing anything. Coordinates are always applied on this path.
    /// </summary>
    private async Task PersistHopGeoProbeSamplesForJobAsync(
        Guid jobId,
        Guid? hopGeoId,
        RipeAtlasPingMeasurementResult result,
        CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var job = await db.AtlasRipeMeasurements
            .FirstOrDefaultAsync(x => x.Id == jobId, cancellationToken)
            .ConfigureAwait(false);

        if (job is null)
        {
            return;
        }

        await PersistHopGeoProbeSamplesForJobAsync(db, job, hopGeoId, result, applyCoordinates: true, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task PersistHopGeoProbeSamplesForJobAsync(
        AlreLioDbContext db,
        MsmEntity job,
        Guid? hopGeoId,
        RipeAtlasPingMeasurementResult result,
        bool applyCoordinates,
        CancellationToken cancellationToken)
    {
        await _hopGeoPipeline
            .PersistHopProbeSamplesAsync(db, job, hopGeoId, result, applyCoordinates, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task ApplyHopGeoResultAsync(Guid jobId, Guid? hopGeoId, RipeAtlasPingMeasurementResult result, CancellationToken cancellationToken)
    {
        AtlasHopGeoRipeStoredSampleCoordinateApply.ApplyResult applyResult = default;
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var job = await db.AtlasRipeMeasurements
            .FirstOrDefaultAsync(x => x.Id == jobId, cancellationToken)
            .ConfigureAwait(false);

        if (job is null)
        {
            return;
        }

        // Samples are stored before the hop is looked up, so they are kept even when the hop is
        // missing or the coordinate apply fails.
        await PersistHopGeoProbeSamplesForJobAsync(db, job, hopGeoId, result, applyCoordinates: true, cancellationToken)
            .ConfigureAwait(false);

        AtlasTracerouteHopGeoEntity? hop = null;
        // Same lookup order as the polling loop, but the row is tracked here so changes to
        // RefinementStatusKind are saved. The fallback matches on the result's target address.
        if (hopGeoId.HasValue)
        {
            hop = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.Id == hopGeoId.Value, cancellationToken)
                .ConfigureAwait(false);
        }

        hop ??= await db.AtlasTracerouteHopGeos
            .FirstOrDefaultAsync(x => x.HopIp == result.TargetIpv4, cancellationToken)
            .ConfigureAwait(false);

        // Every outcome below saves with this completion time, whether the job ends Completed or
        // Failed.
        job.CompletedAtUtc = DateTime.UtcNow;
        if (hop is null)
        {
            job.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        try
        {
            applyResult = await AtlasHopGeoRipeStoredSampleCoordinateApply.TryApplyAsync(
                    db,
                    _contributorBestRtt,
                    _tracerouteStore,
                    _hopDeviceCluster,
                    hop,
                    _atlasConfig,
                    job.IdAgent,
                    targetAgentId: null,
                    hopRefinementOverlay: _hopRefinementOverlay,
                    _logger,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(
                "RIPE Atlas hop geo could not refine a location from stored samples for {TargetIpv4}.",
                result.TargetIpv4);
            job.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
            hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Pending;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // When nothing was applied, a hop marked NotNeeded still closes the job as Completed.
        // Otherwise the job fails and the hop returns to Pending. The warning is logged only when
        // an estimate existed and was not applied.
        if (!applyResult.Applied)
        {
            if (hop.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded)
            {
                job.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                job.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
                hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Pending;
                if (applyResult.StoredRefinement.Estimate is not null)
                {
                    _logger.LogWarning(
                        "RIPE Atlas hop geo estimate for {TargetIpv4} was rejected by path context validation.",
                        result.TargetIpv4);
                }

                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            return;
        }

        // An applied result completes the job. The hop's own status is left as the apply step set
        // it.
        job.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
