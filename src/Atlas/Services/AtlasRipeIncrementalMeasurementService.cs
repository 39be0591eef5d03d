/*
 * Drives queued RIPE Atlas ping jobs of two purposes, agent POP geolocation and traceroute hop
 * refinement, from submission to a final status. Each pass reads the oldest Queued or Polling
 * jobs, submits any Queued one and saves its measurement id with Polling status, then waits on the
 * measurement through the client with two callbacks that open their own database contexts and
 * reload the job by id. The final-result path persists triangulation samples, records a missing
 * reply from the requested probe, marks the job Completed and starts a location refinement and
 * audit. Jobs that cannot proceed, or whose measurement fails, are marked Failed.
 */
using System.Globalization;
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Jobs are handled one after another inside a single pass; a job's own context saves submission
/// and failure state, while result application runs in separate contexts created inside the wait
/// callbacks.
/// </summary>
public sealed class AtlasRipeIncrementalMeasurementService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    AtlasConfig atlasConfig,
    IRipeAtlasMeasurementClient measurementClient,
    IAtlasGeoReferenceMutationService geoReferenceMutation,
    IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
    IAtlasTriangulationContributorBestRttService contributorBestRtt,
    IAtlasGeoTriangulationService geoTriangulationService,
    IAtlasGeoEstimateSelfHealingService geoEstimateSelfHealingService,
    IAtlasTracerouteStoreService tracerouteStore,
    AtlasHopRefinementPlanOverlayStore hopRefinementOverlay,
    ILogger<AtlasRipeIncrementalMeasurementService> logger) : IAtlasRipeIncrementalMeasurementService
{
    /// <summary>
    /// Returns the number of jobs whose wait finished without a
    /// RipeAtlasMeasurementFailedException; jobs failed earlier in the loop or in that catch are
    /// not counted.
    /// </summary>
    public async Task<int> ProcessPendingMeasurementsAsync(CancellationToken cancellationToken = default)
    {
        // Without RIPE configuration the pass ends before any database context is opened.
        if (!atlasConfig.IsRipeConfigured)
        {
            return 0;
        }

        await using AlreLioDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        int activeCount = await db.AtlasRipeMeasurements.CountAsync(
            x => (x.PurposeKind == AtlasRipeMeasurementPurposeKind.AgentGeo ||
                  x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoProbeRefinement) &&
                 (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued ||
                  x.StatusKind == AtlasRipeMeasurementStatusKind.Polling),
            cancellationToken).ConfigureAwait(false);
        // The pass takes its jobs from the same Pending and Submitted set and handles them one at a
        // time, so up to the limit of the oldest active jobs are taken on each pass. A limit at or
        // below zero clamps to 0 and the pass does nothing.
        int availableCapacity = Math.Max(0, atlasConfig.RipeMaxConcurrentMeasurements);
        if (availableCapacity == 0)
        {
            return 0;
        }

        // Oldest first by CreatedAtUtc, so with a limit of 3 and five active jobs only the three
        // earliest are handled and the rest wait for a later pass.
        List<AtlasRipeMeasurementEntity> jobs = await db.AtlasRipeMeasurements
            .Where(x =>
                (x.PurposeKind == AtlasRipeMeasurementPurposeKind.AgentGeo ||
                 x.PurposeKind == AtlasRipeMeasurementPurposeKind.HopGeoProbeRefinement) &&
                (x.StatusKind == AtlasRipeMeasurementStatusKind.Queued ||
                 x.StatusKind == AtlasRipeMeasurementStatusKind.Polling))
            .OrderBy(x => x.CreatedAtUtc)
            .Take(availableCapacity)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (jobs.Count == 0)
        {
            return 0;
        }

        // The API key and poll options are resolved once and shared by every job in this pass.
        var credentials = new RipeAtlasCredentials(atlasConfig.ResolveRipeApiKey());
        RipeAtlasMeasurementPollOptions pollOptions = AtlasRipeHopGeoPipeline.BuildPollOptions(atlasConfig);
        int processed = 0;

        foreach (AtlasRipeMeasurementEntity job in jobs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A null or non-positive probe id is failed without a submission; FailJobAsync then
            // records no probe outcome because it needs an id above zero.
            if (job.RequestedProbeId is not > 0)
            {
                await FailJobAsync(db, job, cancellationToken).ConfigureAwait(false);
                continue;
            }

            try
            {
                // Submission state is saved before the wait, so a pass that stops during polling
                // leaves the job as Polling with its MsmId and a later pass resumes polling
                // instead of submitting again.
                if (job.StatusKind == AtlasRipeMeasurementStatusKind.Queued)
                {
                    // One packet from exactly the requested probe, whose id is formatted with the
                    // invariant culture so the selection text does not depend on the host locale.
                    var command = new RipeAtlasMeasurementCommand(
                        credentials,
                        job.TargetIpv4,
                        BuildDescription(job),
                        packetsPerProbe: 1,
                        RipeAtlasProbeSelectionKind.RequestedProbeIds,
                        job.RequestedProbeId.Value.ToString(CultureInfo.InvariantCulture),
                        allowAddressFamilyFallback: false,
                        geoDiverseProbeSelection: true,
                        onDemandScheduling: false);
                    RipeAtlasMeasurementSubmission submission = await measurementClient.SubmitAsync(
                        command, cancellationToken).ConfigureAwait(false);
                    job.MsmId = submission.MsmId;
                    job.SubmittedAtUtc = submission.SubmittedAtUtc;
                    job.StatusKind = AtlasRipeMeasurementStatusKind.Polling;
                    await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                }

                // Covers a submission that returned no usable id and a Polling row that was stored
                // without one.
                if (job.MsmId is not > 0)
                {
                    await FailJobAsync(db, job, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // The id values are copied into locals so the callbacks can reload the job in
                // their own contexts instead of using the entity tracked by this pass's context.
                int msmId = job.MsmId.Value;
                Guid jobId = job.Id;
                await measurementClient.WaitForCompletionAsync(
                        credentials,
                        msmId,
                        job.TargetIpv4,
                        async (result, ct) =>
                        {
                            await using AlreLioDbContext applyDb = await dbFactory.CreateDbContextAsync(ct)
                                .ConfigureAwait(false);
                            // A row that no longer exists ends this callback quietly; the outer
                            // loop still counts the job.
                            AtlasRipeMeasurementEntity? stored = await applyDb.AtlasRipeMeasurements
                                .FirstOrDefaultAsync(x => x.Id == jobId, ct).ConfigureAwait(false);
                            if (stored is null)
                            {
                                return;
                            }

                            // Any purpose other than AgentGeo is applied as hop refinement; only
                            // those two purposes are selected above.
                            if (stored.PurposeKind == AtlasRipeMeasurementPurposeKind.AgentGeo)
                            {
                                await ApplyAgentGeoResultAsync(applyDb, stored, result, ct).ConfigureAwait(false);
                            }
                            else
                            {
                                await ApplyHopProbeRefinementResultAsync(applyDb, stored, result, ct)
                                    .ConfigureAwait(false);
                            }
                        },
                        pollOptions,
                        async (result, ct) =>
                        {
                            // This callback only persists hop refinement samples and changes no
                            // job status; it checks the purpose on the entity loaded by the outer
                            // pass.
                            if (job.PurposeKind != AtlasRipeMeasurementPurposeKind.HopGeoProbeRefinement)
                            {
                                return;
                            }

                            await using AlreLioDbContext applyDb = await dbFactory.CreateDbContextAsync(ct)
                                .ConfigureAwait(false);
                            AtlasRipeMeasurementEntity? stored = await applyDb.AtlasRipeMeasurements
                                .FirstOrDefaultAsync(x => x.Id == jobId, ct).ConfigureAwait(false);
                            if (stored is not null)
                            {
                                await PersistHopProbeRefinementSamplesAsync(applyDb, stored, result, ct)
                                    .ConfigureAwait(false);
                            }
                        },
                        cancellationToken)
                    .ConfigureAwait(false);
                processed++;
            }
            catch (RipeAtlasMeasurementFailedException)
            {
                logger.LogWarning("Incremental RIPE measurement {JobId} for target {TargetIpv4} did not complete.",
                    job.Id, job.TargetIpv4);
                await FailJobAsync(db, job, cancellationToken).ConfigureAwait(false);
            }
        }

        return processed;
    }

    /// <summary>
    /// Looks up the hop by the job's hop id first and falls back to any hop whose HopIp equals the
    /// measured target; with neither, the samples are dropped without error.
    /// </summary>
    private async Task PersistHopProbeRefinementSamplesAsync(
        AlreLioDbContext db,
        AtlasRipeMeasurementEntity job,
        RipeAtlasPingMeasurementResult result,
        CancellationToken cancellationToken)
    {
        AtlasTracerouteHopGeoEntity? hop = null;
        if (job.IdAtlasTracerouteHopGeo is not null)
        {
            hop = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.Id == job.IdAtlasTracerouteHopGeo.Value, cancellationToken)
                .ConfigureAwait(false);
        }

        hop ??= await db.AtlasTracerouteHopGeos
            .FirstOrDefaultAsync(x => x.HopIp == result.TargetIpv4, cancellationToken).ConfigureAwait(false);
        if (hop is null)
        {
            return;
        }

        // Samples are stored against the hop address and id with this job's id, passing no probe
        // catalog cache and no credentials.
        await AtlasRipeTriangulationSamplePersistence.PersistHopProbeSamplesAsync(
                db,
                geoReferenceMutation,
                triangulationRttSampleStore,
                contributorBestRtt,
                hop.HopIp,
                hop.Id,
                job.Id,
                result.Samples,
                probeCatalogCache: null,
                credentials: null,
                logger: logger,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        try
        {
            // The apply outcome is discarded here; this step only tries to move the hop's
            // coordinates from the samples stored so far.
            _ = await AtlasHopGeoRipeStoredSampleCoordinateApply.TryApplyAsync(
                    db,
                    contributorBestRtt,
                    tracerouteStore,
                    null,
                    hop,
                    atlasConfig,
                    job.IdAgent,
                    null,
                    hopRefinementOverlay,
                    logger,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(
                "RIPE Atlas hop probe refinement could not update coordinates from stored samples during measurement for {TargetIpv4}.",
                result.TargetIpv4);
        }
    }

    /// <summary>
    /// Applies the final hop result: persists samples, records a missing reply from the requested
    /// probe, refines from stored samples, marks the job Completed and audits the hop.
    /// </summary>
    private async Task ApplyHopProbeRefinementResultAsync(
        AlreLioDbContext db,
        AtlasRipeMeasurementEntity job,
        RipeAtlasPingMeasurementResult result,
        CancellationToken cancellationToken)
    {
        AtlasTracerouteHopGeoEntity? hop = null;
        if (job.IdAtlasTracerouteHopGeo is not null)
        {
            hop = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.Id == job.IdAtlasTracerouteHopGeo.Value, cancellationToken)
                .ConfigureAwait(false);
        }

        // Same lookup as the sample path: by hop id, then by target address.
        hop ??= await db.AtlasTracerouteHopGeos
            .FirstOrDefaultAsync(x => x.HopIp == result.TargetIpv4, cancellationToken).ConfigureAwait(false);
        // The completion time is set before the hop check, so a Failed row also carries it.
        job.CompletedAtUtc = DateTime.UtcNow;

        if (hop is null)
        {
            job.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // This runs the full sample path again, including its coordinate attempt, before the
        // separate refinement below.
        await PersistHopProbeRefinementSamplesAsync(db, job, result, cancellationToken).ConfigureAwait(false);

        await RecordRequestedProbeOutcomeIfMissingAsync(db, job, result, cancellationToken).ConfigureAwait(false);

        AtlasHopGeoRipeStoredSampleCoordinateApply.ApplyResult refineApplyResult;
        try
        {
            refineApplyResult = await AtlasHopGeoRipeStoredSampleCoordinateApply.TryApplyAsync(
                    db,
                    contributorBestRtt,
                    tracerouteStore,
                    null,
                    hop,
                    atlasConfig,
                    job.IdAgent,
                    null,
                    hopRefinementOverlay,
                    logger,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning("RIPE Atlas hop probe refinement could not refine a location from stored samples for {TargetIpv4}.",
                result.TargetIpv4);
            job.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await geoEstimateSelfHealingService.TryAuditHopAsync(hop.HopIp, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Status is saved before the audit, so an audit failure does not undo the completion.
        job.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        // The audit runs whether or not coordinates were applied; both remaining branches make the
        // same call.
        if (!refineApplyResult.Applied)
        {
            await geoEstimateSelfHealingService.TryAuditHopAsync(hop.HopIp, cancellationToken).ConfigureAwait(false);
            return;
        }

        await geoEstimateSelfHealingService.TryAuditHopAsync(hop.HopIp, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Fails the job when no agent id is set or when the agent's mesh profile names no POP;
    /// otherwise stores the samples against that POP, completes the job and refines and audits the
    /// POP.
    /// </summary>
    private async Task ApplyAgentGeoResultAsync(
        AlreLioDbContext db,
        AtlasRipeMeasurementEntity job,
        RipeAtlasPingMeasurementResult result,
        CancellationToken cancellationToken)
    {
        job.CompletedAtUtc = DateTime.UtcNow;
        // Guid.Empty is treated like a missing agent id.
        if (job.IdAgent is not { } agentId || agentId == Guid.Empty)
        {
            job.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // The profile is read without tracking because only its POP id is used.
        AtlasAgentMeshProfileEntity? profile = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .FirstOrDefaultAsync(x => x.IdAgent == agentId, cancellationToken).ConfigureAwait(false);
        if (profile?.IdAtlasPop is not { } popId)
        {
            job.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // Samples are keyed by POP, agent, the measured target address and this job's id.
        await AtlasRipeTriangulationSamplePersistence.PersistPopProbeSamplesAsync(
                db,
                geoReferenceMutation,
                triangulationRttSampleStore,
                contributorBestRtt,
                popId,
                agentId,
                result.TargetIpv4,
                job.Id,
                result.Samples,
                probeCatalogCache: null,
                credentials: null,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        await RecordRequestedProbeOutcomeIfMissingAsync(db, job, result, cancellationToken).ConfigureAwait(false);

        // Completion is saved before the POP refinement and audit, so an error in either leaves
        // the job Completed.
        job.StatusKind = AtlasRipeMeasurementStatusKind.Completed;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        await geoTriangulationService.RefinePopFromClickHouseSamplesAsync(agentId, cancellationToken).ConfigureAwait(false);
        await geoEstimateSelfHealingService.TryAuditPopAsync(popId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// AgentGeo jobs get the POP wording; every other purpose gets the hop wording, both ending
    /// with the target address and requested probe id.
    /// </summary>
    private static string BuildDescription(AtlasRipeMeasurementEntity job)
    {
        return job.PurposeKind == AtlasRipeMeasurementPurposeKind.AgentGeo
            ? $"AlreLio POP agent geo refinement {job.TargetIpv4} probe {job.RequestedProbeId}"
            : $"AlreLio hop probe refinement {job.TargetIpv4} probe {job.RequestedProbeId}";
    }

    /// <summary>
    /// Records a no-response for the requested probe only when it is set above zero and none of the
    /// result's samples came from it. With probe 1234 and samples from 1234 and 5678 nothing is
    /// recorded; with samples only from 5678, a no-response for 1234 is stored at the result's
    /// completion time.
    /// </summary>
    private static async Task RecordRequestedProbeOutcomeIfMissingAsync(
        AlreLioDbContext db,
        AtlasRipeMeasurementEntity job,
        RipeAtlasPingMeasurementResult result,
        CancellationToken cancellationToken)
    {
        if (job.RequestedProbeId is not { } probeId || probeId <= 0)
        {
            return;
        }

        if (result.Samples.Any(s => s.ProbeId == probeId))
        {
            return;
        }

        await AtlasRipeProbeResponseTracking.RecordNoResponseAsync(
            db,
            probeId,
            result.CompletedAtUtc,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Marks the job Failed with the current time and saves through the pass's context; a requested
    /// probe above zero is first recorded as not responding.
    /// </summary>
    private static async Task FailJobAsync(
        AlreLioDbContext db,
        AtlasRipeMeasurementEntity job,
        CancellationToken cancellationToken)
    {
        if (job.RequestedProbeId is > 0 and var probeId)
        {
            await AtlasRipeProbeResponseTracking.RecordNoResponseAsync(
                db,
                probeId,
                DateTime.UtcNow,
                cancellationToken).ConfigureAwait(false);
        }

        job.StatusKind = AtlasRipeMeasurementStatusKind.Failed;
        job.CompletedAtUtc = DateTime.UtcNow;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocking wrapper that runs the async pass through SyncOverAsync and returns the same count.
    /// </summary>
    public int ProcessPendingMeasurements(CancellationToken cancellationToken = default)
    {
        return SyncOverAsync.Run(() => ProcessPendingMeasurementsAsync(cancellationToken));
    }
}

internal static class AtlasRipeMeasurementPollOptionsBuilder
{
    /// <summary>
    /// The initial interval comes from RipePollIntervalSeconds and the maximum interval is at least
    /// 30 seconds: a setting of 10 gives 10 and 30, a setting of 45 gives 45 for both. The total
    /// wait is fixed at 10 minutes.
    /// </summary>
    internal static RipeAtlasMeasurementPollOptions Build(AtlasConfig atlasConfig)
    {
        return new RipeAtlasMeasurementPollOptions
        {
            InitialPollInterval = TimeSpan.FromSeconds(atlasConfig.RipePollIntervalSeconds),
            MaxPollInterval = TimeSpan.FromSeconds(Math.Max(atlasConfig.RipePollIntervalSeconds, 30)),
            MaxWait = TimeSpan.FromMinutes(10)
        };
    }
}
