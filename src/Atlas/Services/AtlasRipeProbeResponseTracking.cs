/*
 * Records on the matching geo-reference target rows when each RIPE probe last answered a ping and
 * when it last failed to. Sample lists are cut down to one sample per positive probe id. Those ids
 * are formatted into external ids so RipeProbe rows load in one query. Each row whose parsed id
 * has a sample gets its response or no-response timestamp set, followed by at most one save. A
 * lone failure can be recorded without a ping sample through a synthetic unsuccessful sample.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

internal static class AtlasRipeProbeResponseTracking
{
    /// <summary>
    /// A success needs both the Success flag and a positive RTT, so a successful sample with a null
    /// or zero RTT counts as no response.
    /// </summary>
    internal static bool IsSuccessfulResponse(RipeAtlasProbePingSample sample) =>
        sample.Success && sample.RttMs is > 0;

    internal static void ApplySampleOutcome(
        AtlasGeoReferenceTargetEntity row,
        RipeAtlasProbePingSample sample,
        DateTime observedAtUtc)
    {
        // Only one of the two timestamps changes per call, so the other keeps its earlier value.
        if (IsSuccessfulResponse(sample))
        {
            row.RipeLastResponseAtUtc = observedAtUtc;
        }
        else
        {
            row.RipeLastNoResponseAtUtc = observedAtUtc;
        }
    }

    internal static async Task RecordSampleOutcomesAsync(
        AlreLioDbContext db,
        IReadOnlyList<RipeAtlasProbePingSample> samples,
        DateTime observedAtUtc,
        CancellationToken cancellationToken)
    {
        if (samples.Count == 0)
        {
            return;
        }

        var latestByProbeId = new Dictionary<int, RipeAtlasProbePingSample>();
        foreach (var sample in samples)
        {
            if (sample.ProbeId <= 0)
            {
                continue;
            }

            // Later samples overwrite earlier ones, so for a duplicate probe id the last sample in
            // list order decides the outcome.
            latestByProbeId[sample.ProbeId] = sample;
        }

        if (latestByProbeId.Count == 0)
        {
            return;
        }

        await ApplyOutcomesAsync(db, latestByProbeId, observedAtUtc, cancellationToken).ConfigureAwait(false);
    }

    internal static Task RecordNoResponseAsync(
        AlreLioDbContext db,
        int probeId,
        DateTime observedAtUtc,
        CancellationToken cancellationToken)
    {
        if (probeId <= 0)
        {
            return Task.CompletedTask;
        }

        // Success is false and no RTT is set, so ApplySampleOutcome takes the no-response branch.
        var latestByProbeId = new Dictionary<int, RipeAtlasProbePingSample>
        {
            [probeId] = new()
            {
                ProbeId = probeId,
                Success = false,
            },
        };

        return ApplyOutcomesAsync(db, latestByProbeId, observedAtUtc, cancellationToken);
    }

    private static async Task ApplyOutcomesAsync(
        AlreLioDbContext db,
        IReadOnlyDictionary<int, RipeAtlasProbePingSample> latestByProbeId,
        DateTime observedAtUtc,
        CancellationToken cancellationToken)
    {
        var externalIds = latestByProbeId.Keys.Select(AtlasRipeProbeLandmarkExternalId.Format).ToList();
        var rows = await db.AtlasGeoReferenceTargets
            .Where(x =>
                x.SourceKind == AtlasGeoReferenceSourceKind.RipeProbe &&
                x.ExternalId != null &&
                externalIds.Contains(x.ExternalId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (rows.Count == 0)
        {
            return;
        }

        var changed = false;
        foreach (var row in rows)
        {
            // Rows whose ExternalId does not parse back to a requested probe id are left
            // untouched.
            if (!AtlasRipeProbeLandmarkExternalId.TryParse(row.ExternalId, out var probeId) ||
                !latestByProbeId.TryGetValue(probeId, out var sample))
            {
                continue;
            }

            ApplySampleOutcome(row, sample, observedAtUtc);
            changed = true;
        }

        // Skips the save round trip when no row matched a sample.
        if (changed)
        {
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
