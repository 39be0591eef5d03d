/*
 * Maps RIPE probe ids from ping samples to catalog landmark ids. Each distinct positive probe id
 * is formatted as an external id, and the matching non-deleted geo reference target rows are
 * loaded in one query. One canonical row is then picked per external id. Probe ids with no catalog
 * row are absent from the result.
 */
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Resolves catalog landmark GUIDs from RIPE sample probe ids, including when SQL merge needs <see cref="AtlasGeoReferenceTargetEntity"/> rows only (see <c>AtlasGeoReferenceIngestionWriter.EnsureRipeProbeCatalogLandmarksInSqlAsync</c>).
/// </summary>
internal static class AtlasTriangulationRttSampleLandmarkLookup
{
    internal static async Task<IReadOnlyDictionary<int, Guid>> ResolveLandmarkIdsByProbeIdAsync(
        AlreLioDbContext db,
        IReadOnlyList<AlreLio.Atlas.Ripe.RipeAtlasProbePingSample> samples,
        CancellationToken cancellationToken)
    {
        // Probe ids of zero or below are excluded; if none remain, an empty map is returned
        // without querying.
        List<int> probeIds = samples
            .Where(s => s.ProbeId > 0)
            .Select(s => s.ProbeId)
            .Distinct()
            .ToList();
        if (probeIds.Count == 0)
        {
            return new Dictionary<int, Guid>();
        }

        List<string> externalIds = probeIds.Select(AtlasRipeProbeLandmarkExternalId.Format).ToList();
        // Global query filters are bypassed, so soft-deleted rows are excluded only by the
        // explicit DeletedAt check.
        List<AtlasGeoReferenceTargetEntity> catalogRows = await db.AtlasGeoReferenceTargets
            .IgnoreQueryFilters()
            .AsNoTracking()
            .Where(x => x.DeletedAt == null && x.ExternalId != null && externalIds.Contains(x.ExternalId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        Dictionary<int, Guid> map = new();
        // Grouping ignores case, so external ids that differ only in letter case fall into one
        // group.
        foreach (IGrouping<string, AtlasGeoReferenceTargetEntity> group in catalogRows.GroupBy(
                     x => x.ExternalId!,
                     StringComparer.OrdinalIgnoreCase))
        {
            // Group keys that do not parse back to a probe id are skipped.
            if (!AtlasRipeProbeLandmarkExternalId.TryParse(group.Key, out int probeId))
            {
                continue;
            }

            // If two groups parse to the same probe id, the later one overwrites the earlier.
            map[probeId] = AtlasRipeProbeLandmarkCatalogLookup.SelectCanonicalRow(group.ToList()).Id;
        }

        return map;
    }
}
