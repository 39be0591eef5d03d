/*
 * Builds RTT triangulation samples for one PoP by placing each contributor's best RTT at the
 * position of its reference landmark. It fetches the best-RTT rows, loads the matching active
 * landmarks in a single query, and keeps only the rows that can be placed.
 */
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

internal static class AtlasPopGeoClickHouseTriangulation
{
    internal static async Task<IReadOnlyList<AtlasRttTriangulationSample>> BuildRttSamplesAsync(
        AlreLioDbContext db,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        Guid idAtlasPop,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows =
            await contributorBestRtt.ListForPopTargetAsync(idAtlasPop, cancellationToken).ConfigureAwait(false);
        if (bestRows.Count == 0)
        {
            return Array.Empty<AtlasRttTriangulationSample>();
        }

        // Null and empty landmark ids are dropped and duplicates removed before the query.
        List<Guid> landmarkIds = bestRows
            .Where(b => b.LandmarkId is not null && b.LandmarkId != Guid.Empty)
            .Select(b => b.LandmarkId!.Value)
            .Distinct()
            .ToList();

        Dictionary<Guid, AtlasGeoReferenceTargetEntity> landmarks = await db.AtlasGeoReferenceTargets.AsNoTracking()
            .Where(x => landmarkIds.Contains(x.Id) && x.IsActive)
            .ToDictionaryAsync(x => x.Id, cancellationToken)
            .ConfigureAwait(false);

        var list = new List<AtlasRttTriangulationSample>();
        foreach (var r in bestRows)
        {
            // A row is skipped when its landmark is missing or inactive, or when its RTT is zero
            // or negative.
            if (r.LandmarkId is not { } id
                || !landmarks.TryGetValue(id, out var lm)
                || r.BestRttMs <= 0)
            {
                continue;
            }

            list.Add(new AtlasRttTriangulationSample(
                lm.Latitude,
                lm.Longitude,
                lm.CountryCode,
                r.BestRttMs,
                id.ToString("N")));
        }

        return list;
    }
}
