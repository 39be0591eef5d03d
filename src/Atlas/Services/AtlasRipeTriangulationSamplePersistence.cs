/*
 * Turns RIPE Atlas ping samples into triangulation RTT rows for either a traceroute hop or a PoP
 * target. Samples are either passed in directly or fetched from the workflow measurement ids on a
 * triangulation payload, keeping one sample per probe with the lowest RTT. Each persist pass runs
 * in a fixed order: optional enrichment from the probe catalog, recording per-probe response
 * outcomes, upserting probe landmarks, resolving landmark ids by probe, building rows, and then
 * inserting them and updating contributor best RTTs from the same rows. The hop path also returns
 * and logs counts describing what was kept or skipped.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace AlreLio.Atlas.Services;

/// <summary>Persists RIPE workflow probe ping RTTs to ClickHouse and PostgreSQL probe landmarks and geo contributor bests.</summary>
internal static class AtlasRipeTriangulationSamplePersistence
{
    /// <summary>Persists workflow ping samples for a hop geo payload (all workflow msm ids recorded on the job).</summary>
    internal static async Task<PersistHopProbeSamplesResult> TryPersistHopProbeSamplesFromWorkflowMsmsAsync(
        IRipeAtlasMeasurementClient measurementClient,
        RipeAtlasCredentials credentials,
        AlreLioDbContext db,
        IAtlasGeoReferenceMutationService geoReferenceMutation,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasRipeProbeCatalogCache? probeCatalogCache,
        AlreLio.Shared.Persistence.Atlas.AtlasGeoTriangulateTaskPayload payload,
        Guid idAtlasRipeMeasurement,
        ILogger logger,
        CancellationToken cancellationToken)
    {
        // A blank target ends the call before any measurement fetch or database read.
        if (string.IsNullOrWhiteSpace(payload.TargetIpv4))
        {
            return PersistHopProbeSamplesResult.Empty;
        }

        // Passing no additional ids limits the fetch to the discovery and refinement measurement
        // ids stored on the payload.
        var allSamples = await ListMergedWorkflowPingSamplesAsync(
                measurementClient,
                credentials,
                payload,
                additionalMsmIds: null,
                cancellationToken)
            .ConfigureAwait(false);
        if (allSamples.Count == 0)
        {
            return PersistHopProbeSamplesResult.Empty;
        }

        // The hop row is looked up by the payload's id first and by hop IP only if that finds
        // nothing. If neither lookup matches, the payload's own values are used.
        var hopRow = payload.IdAtlasTracerouteHopGeo.HasValue
            ? await db.AtlasTracerouteHopGeos.FirstOrDefaultAsync(
                x => x.Id == payload.IdAtlasTracerouteHopGeo.Value,
                cancellationToken).ConfigureAwait(false)
            : null;
        hopRow ??= await db.AtlasTracerouteHopGeos.FirstOrDefaultAsync(
            x => x.HopIp == payload.TargetIpv4,
            cancellationToken).ConfigureAwait(false);

        // The stored row's HopIp and Id take precedence over the payload, so the hop id passed on
        // can still be null when no row exists.
        return await PersistHopProbeSamplesAsync(
            db,
            geoReferenceMutation,
            triangulationRttSampleStore,
            contributorBestRtt,
            hopRow?.HopIp ?? payload.TargetIpv4,
            hopRow?.Id ?? payload.IdAtlasTracerouteHopGeo,
            idAtlasRipeMeasurement,
            allSamples,
            probeCatalogCache,
            credentials,
            logger,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the same pipeline as the hop path but keys the rows by PoP, agent and target IP and
    /// reports no counts. It does nothing for empty samples, an empty PoP id or a blank target.
    /// </summary>
    internal static async Task PersistPopProbeSamplesAsync(
        AlreLioDbContext db,
        IAtlasGeoReferenceMutationService geoReferenceMutation,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        Guid idAtlasPop,
        Guid idAgent,
        string targetIp,
        Guid? idAtlasRipeMeasurement,
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        IAtlasRipeProbeCatalogCache? probeCatalogCache,
        RipeAtlasCredentials? credentials,
        CancellationToken cancellationToken)
    {
        if (samples.Count == 0 || idAtlasPop == Guid.Empty || string.IsNullOrWhiteSpace(targetIp))
        {
            return;
        }

        // Enrichment may return the input list unchanged, so everything below must handle samples
        // that carry no catalog data.
        var enriched = await EnrichSamplesFromProbeCatalogAsync(probeCatalogCache, credentials, samples, cancellationToken)
            .ConfigureAwait(false);
        // Outcomes are recorded for every enriched sample, failed pings included, before any RTT
        // or landmark filtering.
        await AtlasRipeProbeResponseTracking.RecordSampleOutcomesAsync(
                db,
                enriched,
                DateTime.UtcNow,
                cancellationToken)
            .ConfigureAwait(false);
        // Landmarks are upserted before the lookup below, which reads landmark ids through the
        // database context.
        await geoReferenceMutation.UpsertRipeProbeLandmarksAsync(enriched, cancellationToken).ConfigureAwait(false);
        var landmarkIdsByProbeId = await AtlasTriangulationRttSampleLandmarkLookup
            .ResolveLandmarkIdsByProbeIdAsync(db, enriched, cancellationToken)
            .ConfigureAwait(false);
        // The row builder decides which samples become rows, so the row count can be smaller than
        // the sample count.
        var rows = AtlasTriangulationRttSampleRowBuilder.FromRipePopSamples(
            idAtlasPop,
            idAgent,
            targetIp,
            idAtlasRipeMeasurement,
            enriched,
            landmarkIdsByProbeId,
            DateTime.UtcNow);
        // Both writes are skipped when no rows were built, and the best-RTT update is fed exactly
        // the rows that were just inserted.
        if (rows.Count > 0)
        {
            await triangulationRttSampleStore.InsertSamplesAsync(rows, cancellationToken).ConfigureAwait(false);
            await contributorBestRtt.UpsertFromSampleRowsAsync(rows, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the number of merged samples that succeeded with a positive RTT, not the number of
    /// rows written. For example, 10 merged samples with 7 successful positive RTTs return 7 even
    /// if only 4 probes resolve to landmarks.
    /// </summary>
    internal static async Task<int> TryPersistPopProbeSamplesFromWorkflowMsmsAsync(
        IRipeAtlasMeasurementClient measurementClient,
        RipeAtlasCredentials credentials,
        AlreLioDbContext db,
        IAtlasGeoReferenceMutationService geoReferenceMutation,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        IAtlasRipeProbeCatalogCache? probeCatalogCache,
        AlreLio.Shared.Persistence.Atlas.AtlasGeoTriangulateTaskPayload payload,
        Guid idAtlasPop,
        Guid idAgent,
        string targetIp,
        Guid? idAtlasRipeMeasurement,
        IReadOnlyList<int>? additionalMsmIds,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(targetIp) || idAtlasPop == Guid.Empty)
        {
            return 0;
        }

        var merged = await ListMergedWorkflowPingSamplesAsync(
                measurementClient,
                credentials,
                payload,
                additionalMsmIds,
                cancellationToken)
            .ConfigureAwait(false);
        if (merged.Count == 0)
        {
            return 0;
        }

        await PersistPopProbeSamplesAsync(
                db,
                geoReferenceMutation,
                triangulationRttSampleStore,
                contributorBestRtt,
                idAtlasPop,
                idAgent,
                targetIp,
                idAtlasRipeMeasurement,
                merged,
                probeCatalogCache,
                credentials,
                cancellationToken)
            .ConfigureAwait(false);

        // The pattern `is > 0` excludes both a null RTT and a zero RTT.
        return merged.Count(s => s.Success && s.RttMs is > 0);
    }

    /// <summary>
    /// Collects the payload's workflow measurement ids plus any extras, fetches the latest ping
    /// samples for each, and keeps one sample per probe.
    /// </summary>
    private static async Task<List<RipeAtlasProbePingSample>> ListMergedWorkflowPingSamplesAsync(
        IRipeAtlasMeasurementClient measurementClient,
        RipeAtlasCredentials credentials,
        AlreLio.Shared.Persistence.Atlas.AtlasGeoTriangulateTaskPayload payload,
        IReadOnlyList<int>? additionalMsmIds,
        CancellationToken cancellationToken)
    {
        // Null and non-positive ids are dropped, and the set removes duplicates. For example,
        // discovery 101, refinement 101 and refinement2 null give {101}, so that measurement is
        // fetched once.
        var msmIds = new HashSet<int>(new[]
            {
                payload.DiscoveryMsmId,
                payload.RefinementMsmId,
                payload.Refinement2MsmId,
                payload.Refinement3MsmId
            }
            .Where(id => id is > 0)
            .Select(id => id!.Value));
        // Extra ids go into the same set, so an id already taken from the payload is not fetched
        // twice.
        if (additionalMsmIds is { Count: > 0 })
        {
            foreach (var id in additionalMsmIds)
            {
                if (id > 0)
                {
                    msmIds.Add(id);
                }
            }
        }

        // With no usable ids, an empty list is returned without calling the client.
        if (msmIds.Count == 0)
        {
            return [];
        }

        var merged = new Dictionary<int, RipeAtlasProbePingSample>();
        foreach (var msmId in msmIds)
        {
            IReadOnlyList<RipeAtlasProbePingSample> samples;
            // An HTTP or JSON failure skips only that measurement and the remaining ids are still
            // fetched. Any other exception, cancellation included, propagates.
            try
            {
                samples = await measurementClient.ListLatestPingSamplesAsync(credentials, msmId, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (HttpRequestException)
            {
                continue;
            }
            catch (System.Text.Json.JsonException)
            {
                continue;
            }

            foreach (var sample in samples)
            {
                if (!merged.TryGetValue(sample.ProbeId, out var existing))
                {
                    merged[sample.ProbeId] = sample;
                    continue;
                }

                // A missing RTT counts as infinity, so any measured RTT replaces it. For example,
                // probe 5 with 30 ms from one measurement and 12 ms from another keeps 12 ms, and
                // a later null RTT never displaces it. On equal RTTs the first sample seen stays,
                // which depends on the set's iteration order.
                var sampleRtt = sample.RttMs ?? double.PositiveInfinity;
                var existingRtt = existing.RttMs ?? double.PositiveInfinity;
                if (sampleRtt < existingRtt)
                {
                    merged[sample.ProbeId] = sample;
                }
            }
        }

        return merged.Values.ToList();
    }

    /// <summary>
    /// Same pipeline as the PoP path but keyed by hop IP and optional hop id, returning counts for
    /// each stage.
    /// </summary>
    internal static async Task<PersistHopProbeSamplesResult> PersistHopProbeSamplesAsync(
        AlreLioDbContext db,
        IAtlasGeoReferenceMutationService geoReferenceMutation,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        string hopIp,
        Guid? idAtlasTracerouteHopGeo,
        Guid? idAtlasRipeMeasurement,
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        IAtlasRipeProbeCatalogCache? probeCatalogCache,
        RipeAtlasCredentials? credentials,
        ILogger? logger,
        CancellationToken cancellationToken)
    {
        if (samples.Count == 0 || string.IsNullOrWhiteSpace(hopIp))
        {
            return PersistHopProbeSamplesResult.Empty;
        }

        var enriched = await EnrichSamplesFromProbeCatalogAsync(probeCatalogCache, credentials, samples, cancellationToken)
            .ConfigureAwait(false);
        await AtlasRipeProbeResponseTracking.RecordSampleOutcomesAsync(
                db,
                enriched,
                DateTime.UtcNow,
                cancellationToken)
            .ConfigureAwait(false);
        var landmarksUpserted = await geoReferenceMutation
            .UpsertRipeProbeLandmarksAsync(enriched, cancellationToken)
            .ConfigureAwait(false);

        var landmarkIdsByProbeId = await AtlasTriangulationRttSampleLandmarkLookup
            .ResolveLandmarkIdsByProbeIdAsync(db, enriched, cancellationToken)
            .ConfigureAwait(false);
        // These counters only feed the result and the log line and do not influence which rows are
        // built. A sample counts as missing a landmark only if it already passed the RTT check.
        var skippedNoRtt = 0;
        var skippedNoLandmark = 0;
        foreach (var s in enriched)
        {
            if (!s.Success || s.RttMs is not > 0)
            {
                skippedNoRtt++;
                continue;
            }

            if (!landmarkIdsByProbeId.ContainsKey(s.ProbeId))
            {
                skippedNoLandmark++;
            }
        }

        var rows = AtlasTriangulationRttSampleRowBuilder.FromRipeHopSamples(
            hopIp,
            idAtlasTracerouteHopGeo,
            idAtlasRipeMeasurement,
            enriched,
            landmarkIdsByProbeId,
            DateTime.UtcNow);
        if (rows.Count > 0)
        {
            await triangulationRttSampleStore.InsertSamplesAsync(rows, cancellationToken).ConfigureAwait(false);
            await contributorBestRtt.UpsertFromSampleRowsAsync(rows, cancellationToken).ConfigureAwait(false);
        }

        // WorkflowSampleCount is the enriched list's count, and ClickHouseRowsInserted is the
        // number of rows handed to the store.
        var result = new PersistHopProbeSamplesResult(
            enriched.Count,
            enriched.Count(s => s.Success && s.RttMs is > 0),
            landmarksUpserted,
            rows.Count,
            skippedNoRtt,
            skippedNoLandmark);
        LogPersistResult(logger, hopIp, result);
        return result;
    }

    /// <summary>
    /// Returns the samples unchanged when there is no cache, no credentials, no samples, or no
    /// connected probes in the catalog.
    /// </summary>
    internal static async Task<IReadOnlyList<RipeAtlasProbePingSample>> EnrichSamplesFromProbeCatalogAsync(
        IAtlasRipeProbeCatalogCache? probeCatalogCache,
        RipeAtlasCredentials? credentials,
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        CancellationToken cancellationToken)
    {
        if (probeCatalogCache is null || credentials is null || samples.Count == 0)
        {
            return samples;
        }

        var connectedProbes = await probeCatalogCache
            .ListConnectedProbesAsync(credentials, cancellationToken)
            .ConfigureAwait(false);
        if (connectedProbes.Count == 0)
        {
            return samples;
        }

        // Grouping first means duplicate probe ids in the catalog do not make ToDictionary throw,
        // and the first entry for each id is used.
        var byProbeId = connectedProbes
            .GroupBy(p => p.ProbeId)
            .ToDictionary(g => g.Key, g => g.First());
        return AtlasRipeProbeRanking.EnrichSamples(samples, byProbeId);
    }

    private static void LogPersistResult(
        ILogger? logger,
        string hopIp,
        PersistHopProbeSamplesResult result)
    {
        // Nothing is logged without a logger or when there were zero samples.
        if (logger is null || result.WorkflowSampleCount == 0)
        {
            return;
        }

        logger.LogInformation(
            "RIPE hop geo persisted probe RTT samples for {TargetIpv4}: workflowSamples={WorkflowSampleCount}, successfulPings={SuccessfulPingCount}, landmarksUpserted={LandmarksUpserted}, clickHouseRows={ClickHouseRowsInserted}, skippedNoRtt={SkippedNoRtt}, skippedNoLandmark={SkippedNoLandmark}.",
            hopIp,
            result.WorkflowSampleCount,
            result.SuccessfulPingCount,
            result.LandmarksUpserted,
            result.ClickHouseRowsInserted,
            result.SkippedNoRtt,
            result.SkippedNoLandmark);
    }

    /// <summary>
    /// Counts from one hop persist pass, so callers and the log can see how many samples were lost
    /// to a failed ping or a missing landmark.
    /// </summary>
    internal sealed record PersistHopProbeSamplesResult(
        int WorkflowSampleCount,
        int SuccessfulPingCount,
        int LandmarksUpserted,
        int ClickHouseRowsInserted,
        int SkippedNoRtt,
        int SkippedNoLandmark)
    {
        /// <summary>
        /// All counts are zero; every early exit on the hop path returns this.
        /// </summary>
        internal static PersistHopProbeSamplesResult Empty => new(0, 0, 0, 0, 0, 0);
    }
}
