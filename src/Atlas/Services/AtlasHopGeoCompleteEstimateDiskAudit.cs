/*
 * Checks whether a hop's location estimate lies inside the feasible disk of its lowest-RTT
 * contributor, and builds a multi-contributor feasible region from aggregated contributor×hop
 * rows. The stored-estimate check loads the best-RTT rows for one hop IP, turns them into samples
 * with AtlasHopGeoContributorRttSampleBuilder, and tests the point against the fastest sample's
 * disk. When there are no rows or no usable samples, that check returns false, so an estimate
 * without evidence is never flagged. The region path runs the rows through the contributor list
 * builder, contributor selection and outlier filtering.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Refus du point d’audit : il doit appartenir au disque du meilleur probe (RTT min), évite l’hybride sans respect physique du meilleur contributeur.
/// </summary>
public static class AtlasHopGeoCompleteEstimateDiskAudit
{
    /// <summary>
    /// Keeps the sample with the smallest positive RTT and turns it into a disk centred on its
    /// observer, with the radius from ProbeFeasibleRadiusKm. The comparison is strict, so on equal
    /// RTTs the earliest sample wins. Returns null when no sample has a positive RTT or the radius
    /// comes out non-positive.
    /// </summary>
    public static AtlasHopGeoRttFeasibleRegion.ProbeDisk? TryGetBestProbeDisk(
        IReadOnlyList<AtlasRttTriangulationSample> samples)
    {
        AtlasRttTriangulationSample? best = null;
        foreach (AtlasRttTriangulationSample s in samples)
        {
            // A zero or negative RTT gives no distance bound, so it can never be chosen as best.
            if (s.RttMs <= 0)
            {
                continue;
            }

            if (best == null || s.RttMs < best.RttMs)
            {
                best = s;
            }
        }

        if (best == null)
        {
            return null;
        }

        double r = AtlasHopGeoRttPhysics.ProbeFeasibleRadiusKm(best.RttMs);
        if (r <= 0)
        {
            return null;
        }

        return new AtlasHopGeoRttFeasibleRegion.ProbeDisk(
            best.ObserverLatitude,
            best.ObserverLongitude,
            r,
            best.RttMs);
    }

    /// <summary>
    /// Point inclus dans le disque du meilleur contributeur (même tolérance qu’en pipeline : tout vs minimal).
    /// </summary>
    public static bool IsEstimateInsideBestProbeDisk(
        double latitude,
        double longitude,
        IReadOnlyList<AtlasRttTriangulationSample> samples)
    {
        AtlasHopGeoRttFeasibleRegion.ProbeDisk? best = TryGetBestProbeDisk(samples);
        // With no usable disk there is nothing to test against, so the point is accepted rather
        // than rejected.
        if (best == null)
        {
            return true;
        }

        // Passes a one-element disk collection so the same intersection test and tolerance as the
        // full region apply.
        return AtlasHopGeoRttFeasibleRegion.IsInsideIntersection(
            latitude,
            longitude,
            [best]);
    }

    /// <summary>
    /// Returns true only when evidence exists and the stored point falls outside the best disk.
    /// </summary>
    public static async Task<bool> IsStoredEstimateOutsideBestProbeDiskAsync(
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        AlreLioDbContext db,
        string hopIp,
        double latitude,
        double longitude,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> rows = await contributorBestRtt
            .ListForHopTargetsAsync([hopIp], cancellationToken)
            .ConfigureAwait(false);
        // No contributor rows for this hop means nothing to audit, so the estimate is not reported
        // as outside.
        if (rows.Count == 0)
        {
            return false;
        }

        IReadOnlyList<AtlasRttTriangulationSample> samples =
            await AtlasHopGeoContributorRttSampleBuilder
                .BuildFromHopBestRttRowsAsync(db, rows, cancellationToken)
                .ConfigureAwait(false);
        if (samples.Count == 0)
        {
            return false;
        }

        return !IsEstimateInsideBestProbeDisk(latitude, longitude, samples);
    }

    /// <summary>
    /// Construit le MER depuis les lignes agrégées contributeur×hop (palier conflit topologique sur géoloc complète).
    /// </summary>
    public static async Task<AtlasHopGeoRttFeasibleRegion.ComputeResult?> TryComputeFeasibleRegionFromBestRowsAsync(
        AlreLioDbContext db,
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows,
        double? hintLatitude,
        double? hintLongitude,
        CancellationToken cancellationToken)
    {
        if (bestRows.Count == 0)
        {
            return null;
        }

        // Builds the contributor list without window sample counts, so every aggregated row is
        // eligible before selection.
        IReadOnlyList<AtlasTriangulationContributorListItemResponse> union =
            await AtlasTriangulationContributorListBuilder
                .BuildForHopTargetAsync(
                    db,
                    bestRows,
                    windowSampleCounts: null,
                    useWindowSampleCounts: false,
                    cancellationToken)
                .ConfigureAwait(false);

        IReadOnlyList<AtlasTriangulationContributorListItemResponse> selected =
            AtlasHopGeoRttFeasibleRegion.SelectContributorsForFeasibleRegion(union);

        // The hint coordinates are forwarded to the outlier filter, which may use them when
        // choosing which contributors to drop.
        var filtered =
            AtlasHopGeoRttFeasibleRegion.ComputeWithOutlierFiltering(
                selected,
                hintLatitude,
                hintLongitude);

        // May be null when filtering leaves no usable region; callers must handle that.
        return filtered.Region;
    }

    public static bool IsEstimateInsideFeasibleRegion(
        double latitude,
        double longitude,
        AtlasHopGeoRttFeasibleRegion.ComputeResult feasibleRegion) =>
        AtlasHopGeoRttFeasibleRegion.ContainsPoint(feasibleRegion, latitude, longitude);
}
