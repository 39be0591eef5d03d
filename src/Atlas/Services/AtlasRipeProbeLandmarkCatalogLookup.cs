/*
 * Finds the stored geo reference target rows for a list of external ids and settles on one row per
 * id. LoadCanonicalByExternalIdAsync runs a single query and passes the rows to
 * IndexCanonicalRows. That method groups the rows by external id without regard to case, picks a
 * winner with SelectCanonicalRow, and can retire the rest through RetireDuplicateRows. Retiring
 * only changes tracked entities, so the caller's DbContext must be saved afterwards for it to
 * persist.
 */
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

internal static class AtlasRipeProbeLandmarkCatalogLookup
{
    internal static async Task<Dictionary<string, AtlasGeoReferenceTargetEntity>> LoadCanonicalByExternalIdAsync(
        AlreLioDbContext db,
        IReadOnlyList<string> externalIds,
        DateTime utcNow,
        bool retireDuplicateRows,
        CancellationToken cancellationToken)
    {
        // With no ids there is no query. The empty dictionary still uses the case-insensitive
        // comparer, so callers can add to it the same way.
        if (externalIds.Count == 0)
        {
            return new Dictionary<string, AtlasGeoReferenceTargetEntity>(StringComparer.OrdinalIgnoreCase);
        }

        // IgnoreQueryFilters bypasses any global filters, so rows those filters would hide are
        // still matched; the sync revives matched rows whose DeletedAt is set instead of inserting
        // new ones.
        var existingRows = await db.AtlasGeoReferenceTargets
            .IgnoreQueryFilters()
            .Where(x => x.ExternalId != null && externalIds.Contains(x.ExternalId))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return IndexCanonicalRows(existingRows, utcNow, retireDuplicateRows);
    }

    internal static Dictionary<string, AtlasGeoReferenceTargetEntity> IndexCanonicalRows(
        IReadOnlyList<AtlasGeoReferenceTargetEntity> rows,
        DateTime utcNow,
        bool retireDuplicateRows)
    {
        var byExternalId = new Dictionary<string, AtlasGeoReferenceTargetEntity>(StringComparer.OrdinalIgnoreCase);
        // The query excludes null ExternalId, so the null-forgiving operator holds for loaded
        // rows. Case-insensitive grouping puts "PRB:7" and "prb:7" in one group under whichever
        // key appears first.
        foreach (var group in rows.GroupBy(x => x.ExternalId!, StringComparer.OrdinalIgnoreCase))
        {
            var groupRows = group.ToList();
            var canonical = SelectCanonicalRow(groupRows);
            byExternalId[group.Key] = canonical;

            if (retireDuplicateRows)
            {
                RetireDuplicateRows(groupRows, canonical, utcNow);
            }
        }

        return byExternalId;
    }

    /// <summary>
    /// Undeleted rows rank before deleted ones, then active before inactive, then the earliest
    /// CreatedAtUtc, with the lowest Id as the last tiebreak. Example: a deleted row created first
    /// loses to an undeleted one created later. Groups from IndexCanonicalRows are never empty, so
    /// First does not throw there.
    /// </summary>
    internal static AtlasGeoReferenceTargetEntity SelectCanonicalRow(IReadOnlyList<AtlasGeoReferenceTargetEntity> rows)
    {
        return rows
            .OrderByDescending(x => x.DeletedAt is null)
            .ThenByDescending(x => x.IsActive)
            .ThenBy(x => x.CreatedAtUtc)
            .ThenBy(x => x.Id)
            .First();
    }

    private static void RetireDuplicateRows(
        IReadOnlyList<AtlasGeoReferenceTargetEntity> rows,
        AtlasGeoReferenceTargetEntity canonical,
        DateTime utcNow)
    {
        foreach (var row in rows)
        {
            // Already-deleted rows are skipped, so their existing DeletedAt stamps are kept.
            if (row.Id == canonical.Id || row.DeletedAt is not null)
            {
                continue;
            }

            row.DeletedAt = utcNow;
            row.IsActive = false;
        }
    }
}
