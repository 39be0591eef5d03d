/*
 * Keeps one stored best-RTT row per contributor and target. A contributor is identified by probe
 * source kind, sample kind, source agent and landmark; a target is a traceroute hop IP or a PoP.
 * Raw sample rows, or pre-aggregated backfill rows from the sample store, are first folded in
 * memory into one delta per key: the minimum RTT with its timestamp, plus a sample count.
 * ApplyDeltasAsync then loads the matching stored rows, folds together stored duplicates, inserts
 * or updates, and saves once. Hop reads also pull PoP rows from "ripe" sources at the same IPs,
 * relabel them as hops, and collapse multi-IP results to one row per vantage.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using AlreLio.Data;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>Database-backed per-contributor best RTT for hop and PoP triangulation.</summary>
public sealed class AtlasTriangulationContributorBestRttService : IAtlasTriangulationContributorBestRttService
{
    /// <summary>
    /// Every operation creates and disposes its own context from this factory, so no context or
    /// tracked state survives between calls.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    /// <summary>
    /// Supplies the per-contributor best-RTT rows that BackfillHopTargetsFromClickHouseAsync
    /// upserts.
    /// </summary>
    private readonly IAtlasTriangulationRttSampleStore _triangulationRttSampleStore;

    /// <summary>
    /// These strings are both stored in TargetKind and compared against the sample row's target
    /// kind label, so changing them separates new rows from already stored ones.
    /// </summary>
    private const string HopTargetKind = "traceroute_hop";
    private const string PopTargetKind = "pop";

    public AtlasTriangulationContributorBestRttService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTriangulationRttSampleStore triangulationRttSampleStore)
    {
        _dbFactory = dbFactory;
        _triangulationRttSampleStore = triangulationRttSampleStore;
    }

    /// <summary>
    /// Folds the whole batch into one delta per ContributorKey before any database work, so many
    /// samples for one contributor become a single insert or update. Rows that fail the eligibility
    /// rules, target another kind or lack a contributor identity are dropped without error.
    /// </summary>
    public async Task UpsertFromSampleRowsAsync(
        IReadOnlyList<AtlasTriangulationRttSampleRow> rows,
        CancellationToken cancellationToken = default)
    {
        if (rows.Count == 0)
        {
            return;
        }

        // Holds the running minimum RTT, the timestamp of the sample that set it, and how many
        // samples were counted for the key.
        Dictionary<ContributorKey, (double BestRttMs, DateTime BestDetectedAtUtc, int SampleCount)> deltas = [];
        foreach (AtlasTriangulationRttSampleRow row in rows)
        {
            if (!AtlasTriangulationContributorBestRttRules.IsEligibleSample(row))
            {
                continue;
            }

            if (!TryBuildContributorKey(row, out ContributorKey key))
            {
                continue;
            }

            if (!deltas.TryGetValue(key, out (double BestRttMs, DateTime BestDetectedAtUtc, int SampleCount) current))
            {
                // A raw sample counts as one, unlike the backfill path where each row carries its
                // own total.
                deltas[key] = (row.RttMs, row.TimestampUtc, 1);
                continue;
            }

            // Strict less-than keeps the earlier sample on ties. For example, 12 ms at t1, 12 ms
            // at t2 and 9 ms at t3 give (12, t1, 1), then (12, t1, 2), then (9, t3, 3).
            double bestRtt = row.RttMs < current.BestRttMs ? row.RttMs : current.BestRttMs;
            DateTime bestDetectedAt = row.RttMs < current.BestRttMs ? row.TimestampUtc : current.BestDetectedAtUtc;
            deltas[key] = (bestRtt, bestDetectedAt, current.SampleCount + 1);
        }

        // Every row may have been filtered out; returning here avoids opening a context for
        // nothing.
        if (deltas.Count == 0)
        {
            return;
        }

        await ApplyDeltasAsync(deltas, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads without tracking. Returns stored hop rows plus relabelled PoP rows from "ripe" sources
    /// for the requested IPs, merged per vantage when more than one IP was asked for.
    /// </summary>
    public async Task<IReadOnlyList<AtlasTriangulationContributorBestRttRow>> ListForHopTargetsAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default)
    {
        if (hopIps is null || hopIps.Count == 0)
        {
            return [];
        }

        // Blank entries are dropped and the rest are trimmed and de-duplicated ordinally, so an IP
        // with surrounding spaces and the same IP without them are queried once; differently
        // written forms of one address stay distinct.
        List<string> ips = hopIps
            .Where(static ip => !string.IsNullOrWhiteSpace(ip))
            .Select(static ip => ip.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ips.Count == 0)
        {
            return [];
        }

        await using AlreLioDbContext db =
            await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        List<AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity> hopRows =
            await db.AtlasTriangulationContributorBestRtts
                .AsNoTracking()
                .Where(x => x.TargetKind == HopTargetKind && x.TargetIp != null && ips.Contains(x.TargetIp))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

        // Only PoP rows whose probe source is exactly "ripe" are reused as hop evidence; PoP rows
        // from any other source at the same IP are not returned here.
        List<AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity> popRipeRows =
            await db.AtlasTriangulationContributorBestRtts
                .AsNoTracking()
                .Where(x =>
                    x.TargetKind == PopTargetKind
                    && x.TargetIp != null
                    && ips.Contains(x.TargetIp)
                    && x.ProbeSourceKind == "ripe")
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

        // The identity filter runs again on stored data, so a stored row lacking contributor
        // identity never reaches callers.
        List<AtlasTriangulationContributorBestRttRow> rows = hopRows
            .Select(ToRow)
            .Concat(popRipeRows.Select(PopRipeEntityToHopRow))
            .Where(x => AtlasTriangulationContributorBestRttRules.HasContributorIdentity(
                x.ProbeSourceKind,
                x.SourceAgentId,
                x.LandmarkId))
            .ToList();

        // The count passed is the number of distinct requested IPs, not of IPs that matched; with
        // one requested IP the rows come back unmerged.
        return MergeHopClusterContributorRows(rows, ips.Count).ToList();
    }

    /// <summary>
    /// Changes the kind to hop and clears IdAtlasPop while copying every other field, so the row
    /// can merge with real hop rows of the same vantage.
    /// </summary>
    private static AtlasTriangulationContributorBestRttRow PopRipeEntityToHopRow(
        AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity entity)
    {
        return new AtlasTriangulationContributorBestRttRow(
            HopTargetKind,
            entity.TargetIp,
            IdAtlasPop: null,
            entity.ProbeSourceKind,
            entity.SampleKind,
            entity.SourceAgentId,
            entity.LandmarkId,
            entity.BestRttMs,
            entity.BestDetectedAtUtc,
            entity.SampleCountTotal);
    }

    /// <summary>
    /// Hostname and multi-IP hop clusters use several canonical hop IPs — one contributor row per vantage, not one per IP.
    /// </summary>
    internal static IReadOnlyList<AtlasTriangulationContributorBestRttRow> MergeHopClusterContributorRows(
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> rows,
        int hopIpCount)
    {
        // Nothing to merge, so rows keep their own TargetIp and target kind.
        if (rows.Count <= 1 || hopIpCount <= 1)
        {
            return rows;
        }

        Dictionary<HopClusterContributorKey, AtlasTriangulationContributorBestRttRow> merged = new();
        foreach (AtlasTriangulationContributorBestRttRow row in rows)
        {
            // The key leaves out target kind, IP and PoP id, so rows for different IPs, including
            // relabelled PoP rows, fall together when the vantage matches.
            HopClusterContributorKey key = HopClusterContributorKey.From(row);
            if (!merged.TryGetValue(key, out AtlasTriangulationContributorBestRttRow? existing))
            {
                merged[key] = row;
                continue;
            }

            // Lower RTT wins with its timestamp and counts add up. For example, 8 ms with 50
            // samples on one IP followed by 6 ms with 20 on another gives 6 ms, the second row's
            // timestamp and 70 samples. TargetIp and the other fields stay those of the first row
            // seen.
            double bestRttMs = row.BestRttMs < existing.BestRttMs ? row.BestRttMs : existing.BestRttMs;
            DateTime bestDetectedAt =
                row.BestRttMs < existing.BestRttMs ? row.BestDetectedAtUtc : existing.BestDetectedAtUtc;
            merged[key] = existing with
            {
                BestRttMs = bestRttMs,
                BestDetectedAtUtc = bestDetectedAt,
                SampleCountTotal = existing.SampleCountTotal + row.SampleCountTotal,
            };
        }

        return merged.Values.ToList();
    }

    /// <summary>
    /// Matches on IdAtlasPop rather than IP, reads without tracking, drops rows lacking identity
    /// and does no cluster merge. Guid.Empty returns an empty list without a query.
    /// </summary>
    public async Task<IReadOnlyList<AtlasTriangulationContributorBestRttRow>> ListForPopTargetAsync(
        Guid idAtlasPop,
        CancellationToken cancellationToken = default)
    {
        if (idAtlasPop == Guid.Empty)
        {
            return [];
        }

        await using AlreLioDbContext db =
            await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        List<AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity> entities =
            await db.AtlasTriangulationContributorBestRtts
                .AsNoTracking()
                .Where(x => x.TargetKind == PopTargetKind && x.IdAtlasPop == idAtlasPop)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

        return entities
            .Where(x => AtlasTriangulationContributorBestRttRules.HasContributorIdentity(
                x.ProbeSourceKind,
                x.SourceAgentId,
                x.LandmarkId))
            .Select(ToRow)
            .ToList();
    }

    /// <summary>
    /// Normalizes the IPs the same way as ListForHopTargetsAsync, asks the sample store for
    /// aggregated rows and upserts them. The returned count is the number of rows the store
    /// returned, including rows the upsert later skips for a non-positive RTT or a missing
    /// identity.
    /// </summary>
    public async Task<int> BackfillHopTargetsFromClickHouseAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default)
    {
        if (hopIps is null || hopIps.Count == 0)
        {
            return 0;
        }

        List<string> ips = hopIps
            .Where(static ip => !string.IsNullOrWhiteSpace(ip))
            .Select(static ip => ip.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ips.Count == 0)
        {
            return 0;
        }

        IReadOnlyList<AtlasTriangulationContributorBestRttBackfillRow> backfillRows =
            await _triangulationRttSampleStore.ListHopBestRttForBackfillAsync(ips, cancellationToken)
                .ConfigureAwait(false);
        if (backfillRows.Count == 0)
        {
            return 0;
        }

        await UpsertFromBackfillRowsAsync(backfillRows, cancellationToken).ConfigureAwait(false);
        return backfillRows.Count;
    }

    /// <summary>
    /// Mirrors UpsertFromSampleRowsAsync for rows that are already aggregated. Counts add each
    /// row's SampleCountTotal instead of one, and TargetKind is taken from the row without checking
    /// it against the hop and PoP kinds.
    /// </summary>
    internal async Task UpsertFromBackfillRowsAsync(
        IReadOnlyList<AtlasTriangulationContributorBestRttBackfillRow> rows,
        CancellationToken cancellationToken)
    {
        if (rows.Count == 0)
        {
            return;
        }

        Dictionary<ContributorKey, (double BestRttMs, DateTime BestDetectedAtUtc, int SampleCount)> deltas = [];
        foreach (AtlasTriangulationContributorBestRttBackfillRow row in rows)
        {
            // Zero or negative RTT cannot be a best value, so such rows are skipped.
            if (row.BestRttMs <= 0d)
            {
                continue;
            }

            if (!AtlasTriangulationContributorBestRttRules.HasContributorIdentity(
                    row.ProbeSourceKind,
                    row.SourceAgentId,
                    row.LandmarkId))
            {
                continue;
            }

            ContributorKey key = new(
                row.TargetKind,
                row.TargetIp,
                row.IdAtlasPop,
                row.ProbeSourceKind,
                row.SampleKind,
                row.SourceAgentId,
                row.LandmarkId);
            if (!deltas.TryGetValue(key, out (double BestRttMs, DateTime BestDetectedAtUtc, int SampleCount) current))
            {
                deltas[key] = (row.BestRttMs, row.BestDetectedAtUtc, row.SampleCountTotal);
                continue;
            }

            double bestRtt = row.BestRttMs < current.BestRttMs ? row.BestRttMs : current.BestRttMs;
            DateTime bestDetectedAt =
                row.BestRttMs < current.BestRttMs ? row.BestDetectedAtUtc : current.BestDetectedAtUtc;
            // For example, (5 ms, t1, 10) and then (4 ms, t2, 3) for one key give (4, t2, 13).
            deltas[key] = (bestRtt, bestDetectedAt, current.SampleCount + row.SampleCountTotal);
        }

        if (deltas.Count == 0)
        {
            return;
        }

        await ApplyDeltasAsync(deltas, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses one context and one SaveChangesAsync: it loads the tracked rows for the keys, folds
    /// stored duplicates, then inserts or updates per delta. One utcNow is shared, so every row
    /// touched in a call gets the same CreatedAtUtc or UpdatedAtUtc.
    /// </summary>
    private async Task ApplyDeltasAsync(
        Dictionary<ContributorKey, (double BestRttMs, DateTime BestDetectedAtUtc, int SampleCount)> deltas,
        CancellationToken cancellationToken)
    {
        await using AlreLioDbContext db =
            await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        DateTime utcNow = DateTime.UtcNow;
        List<ContributorKey> keys = [.. deltas.Keys];
        List<AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity> existingRows =
            await LoadExistingRowsAsync(db, keys, cancellationToken).ConfigureAwait(false);
        List<AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity> duplicatesToRemove = [];
        Dictionary<ContributorKey, AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity> byKey =
            BuildExistingByKey(existingRows, duplicatesToRemove);

        foreach (KeyValuePair<ContributorKey, (double BestRttMs, DateTime BestDetectedAtUtc, int SampleCount)> pair in deltas)
        {
            ContributorKey key = pair.Key;
            (double bestRttMs, DateTime bestDetectedAtUtc, int sampleCount) = pair.Value;

            // With no stored row, the delta becomes a new row whose created and updated times are
            // equal.
            if (!byKey.TryGetValue(key, out AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity? entity))
            {
                entity = new AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity
                {
                    Id = Guid.NewGuid(),
                    TargetKind = key.TargetKind,
                    TargetIp = key.TargetIp,
                    IdAtlasPop = key.IdAtlasPop,
                    ProbeSourceKind = key.ProbeSourceKind,
                    SampleKind = key.SampleKind,
                    SourceAgentId = key.SourceAgentId,
                    LandmarkId = key.LandmarkId,
                    BestRttMs = bestRttMs,
                    BestDetectedAtUtc = bestDetectedAtUtc,
                    SampleCountTotal = sampleCount,
                    CreatedAtUtc = utcNow,
                    UpdatedAtUtc = utcNow,
                };
                db.AtlasTriangulationContributorBestRtts.Add(entity);
                byKey[key] = entity;
                continue;
            }

            // Stored counts grow by the delta count. The best RTT is replaced only on a strictly
            // lower value, so a stored 7 ms keeps its old timestamp when the delta is also 7 ms.
            entity.SampleCountTotal += sampleCount;
            if (bestRttMs < entity.BestRttMs)
            {
                entity.BestRttMs = bestRttMs;
                entity.BestDetectedAtUtc = bestDetectedAtUtc;
            }

            entity.UpdatedAtUtc = utcNow;
        }

        // Duplicates are deleted in the same save that writes their merged counts into the
        // canonical row, so the total is not lost or counted twice.
        if (duplicatesToRemove.Count > 0)
        {
            db.AtlasTriangulationContributorBestRtts.RemoveRange(duplicatesToRemove);
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the <see cref="ContributorKey"/> → entity lookup. When more than one row carries the
    /// same identity, merges their sample counts and best RTT into a single canonical row and appends
    /// the duplicates to <paramref name="duplicatesToRemove"/> for deletion.
    /// </summary>
    private static Dictionary<ContributorKey, AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity>
        BuildExistingByKey(
            IReadOnlyList<AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity> existingRows,
            ICollection<AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity> duplicatesToRemove)
    {
        // The first entity seen for a key becomes canonical. The load query applies no ordering,
        // so which duplicate survives follows the database's return order.
        Dictionary<ContributorKey, AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity> byKey = new();
        foreach (AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity entity in existingRows)
        {
            ContributorKey key = ToKey(entity);
            if (!byKey.TryGetValue(key, out AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity? canonical))
            {
                byKey[key] = entity;
                continue;
            }

            // Folding before queuing the removal keeps the duplicate's samples and best RTT in the
            // surviving row.
            MergeDuplicateContributorRow(canonical, entity);
            duplicatesToRemove.Add(entity);
        }

        return byKey;
    }

    /// <summary>
    /// Adds counts, takes the lower RTT with its timestamp and keeps the later UpdatedAtUtc. The
    /// canonical row's Id and CreatedAtUtc are left unchanged.
    /// </summary>
    private static void MergeDuplicateContributorRow(
        AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity canonical,
        AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity duplicate)
    {
        canonical.SampleCountTotal += duplicate.SampleCountTotal;
        if (duplicate.BestRttMs < canonical.BestRttMs)
        {
            canonical.BestRttMs = duplicate.BestRttMs;
            canonical.BestDetectedAtUtc = duplicate.BestDetectedAtUtc;
        }

        if (duplicate.UpdatedAtUtc > canonical.UpdatedAtUtc)
        {
            canonical.UpdatedAtUtc = duplicate.UpdatedAtUtc;
        }
    }

    /// <summary>
    /// Queries broadly by hop IP or PoP id, then keeps only exact ContributorKey matches in memory.
    /// The entities are tracked, unlike the read paths, so ApplyDeltasAsync's changes to them are
    /// saved.
    /// </summary>
    private static async Task<List<AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity>> LoadExistingRowsAsync(
        AlreLioDbContext db,
        IReadOnlyList<ContributorKey> keys,
        CancellationToken cancellationToken)
    {
        // Hop keys without an IP and PoP keys with a null or empty id add nothing here, so such
        // keys never match a stored row and always insert.
        List<string> hopIps = keys
            .Where(static k => k.TargetKind == HopTargetKind && k.TargetIp is not null)
            .Select(static k => k.TargetIp!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        List<Guid> popIds = keys
            .Where(static k => k.TargetKind == PopTargetKind && k.IdAtlasPop is not null && k.IdAtlasPop != Guid.Empty)
            .Select(static k => k.IdAtlasPop!.Value)
            .Distinct()
            .ToList();

        if (hopIps.Count == 0 && popIds.Count == 0)
        {
            return [];
        }

        // The Count guards let the query skip a branch whose list is empty.
        List<AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity> candidates =
            await db.AtlasTriangulationContributorBestRtts
                .Where(x =>
                    (hopIps.Count > 0 && x.TargetKind == HopTargetKind && x.TargetIp != null && hopIps.Contains(x.TargetIp)) ||
                    (popIds.Count > 0 && x.TargetKind == PopTargetKind && x.IdAtlasPop != null && popIds.Contains(x.IdAtlasPop.Value)))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

        // Record-struct equality compares all seven fields, with ordinal case-sensitive strings,
        // so candidates that differ in probe source, sample kind, agent or landmark are dropped.
        HashSet<ContributorKey> keySet = keys.ToHashSet();
        return candidates.Where(x => keySet.Contains(ToKey(x))).ToList();
    }

    /// <summary>
    /// Accepts only the hop and PoP labels, resolves the sample kind from the row, and requires a
    /// contributor identity; on failure the key is left as default.
    /// </summary>
    private static bool TryBuildContributorKey(AtlasTriangulationRttSampleRow row, out ContributorKey key)
    {
        key = default;
        string targetKind = row.Target.TargetKindLabel;
        bool supportedTargetKind = targetKind is HopTargetKind or PopTargetKind;
        if (!supportedTargetKind)
        {
            return false;
        }

        string sampleKind = AtlasTriangulationContributorSampleKind.ResolveFromSampleRow(row);
        if (!AtlasTriangulationContributorBestRttRules.HasContributorIdentity(
                row.ProbeSourceKind,
                row.SourceAgentId,
                row.LandmarkId))
        {
            return false;
        }

        key = new ContributorKey(
            targetKind,
            row.Target.TargetIp,
            row.Target.IdAtlasPop,
            row.ProbeSourceKind,
            sampleKind,
            row.SourceAgentId,
            row.LandmarkId);
        return true;
    }

    private static ContributorKey ToKey(AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity entity)
    {
        return new ContributorKey(
            entity.TargetKind,
            entity.TargetIp,
            entity.IdAtlasPop,
            entity.ProbeSourceKind,
            entity.SampleKind,
            entity.SourceAgentId,
            entity.LandmarkId);
    }

    private static AtlasTriangulationContributorBestRttRow ToRow(
        AlreLio.Shared.Persistence.Atlas.AtlasTriangulationContributorBestRttEntity entity)
    {
        return new AtlasTriangulationContributorBestRttRow(
            entity.TargetKind,
            entity.TargetIp,
            entity.IdAtlasPop,
            entity.ProbeSourceKind,
            entity.SampleKind,
            entity.SourceAgentId,
            entity.LandmarkId,
            entity.BestRttMs,
            entity.BestDetectedAtUtc,
            entity.SampleCountTotal);
    }

    /// <summary>
    /// Used as the dictionary key for deltas and for matching stored rows. Both TargetIp and
    /// IdAtlasPop take part in equality, even though hop rows are loaded by IP and PoP rows by id.
    /// </summary>
    private readonly record struct ContributorKey(
        string TargetKind,
        string? TargetIp,
        Guid? IdAtlasPop,
        string ProbeSourceKind,
        string SampleKind,
        Guid? SourceAgentId,
        Guid? LandmarkId);

    /// <summary>
    /// Identifies a vantage regardless of target, so MergeHopClusterContributorRows can treat rows
    /// from several hop IPs as one contributor.
    /// </summary>
    private readonly record struct HopClusterContributorKey(
        string ProbeSourceKind,
        string SampleKind,
        Guid? SourceAgentId,
        Guid? LandmarkId)
    {
        internal static HopClusterContributorKey From(AtlasTriangulationContributorBestRttRow row)
        {
            return new HopClusterContributorKey(
                row.ProbeSourceKind,
                row.SampleKind,
                row.SourceAgentId,
                row.LandmarkId);
        }
    }
}
