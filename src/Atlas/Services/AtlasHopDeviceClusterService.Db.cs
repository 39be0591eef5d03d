/*
 * Groups traceroute hop geo rows into device clusters. A row is either a cluster head, with a null
 * canonical pointer, or an alias whose IdCanonicalTracerouteHopGeo holds the head's Id and whose
 * geo fields are cleared. Hostname backfill and LinkHopAsync gather rows that share a normalized
 * hostname, and RTT reconciliation groups hops of large ASNs by similar per-observer RTT vectors.
 * Both feed MergeClustersAsync, which widens its seeds to their existing clusters, partitions the
 * rows and repoints each group at one chosen head. Methods that take a caller's context only
 * change tracked entities and leave saving to the caller, while the two batch jobs open their own
 * contexts and save.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>Database-backed hop cluster linking, merge, canonical propagation, and reconciliation jobs.</summary>
public sealed partial class AtlasHopDeviceClusterService
{
    /// <summary>
    /// Returns how many rows were processed, not how many merges happened. Rows are picked
    /// oldest-updated first among those with a hostname but no normalized hostname.
    /// </summary>
    public async Task<int> BackfillHostnameClustersAsync(int batchSize, CancellationToken cancellationToken = default)
    {
        // A zero or negative batch size touches nothing and returns 0.
        if (batchSize <= 0)
        {
            return 0;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await db.AtlasTracerouteHopGeos
            .Where(x => x.Hostname != null && x.NormalizedHostname == null)
            .OrderBy(x => x.UpdatedAtUtc)
            .Take(batchSize)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var linked = 0;
        foreach (var row in rows)
        {
            // Normalizing before linking matters because LinkHopAsync scans the context's Local
            // rows. That way a row earlier in the same batch, whose hostname is not saved yet, can
            // still be found as a peer.
            ApplyNormalizedHostname(row);
            await LinkHopAsync(db, row.HopIp, cancellationToken).ConfigureAwait(false);
            linked++;
        }

        if (linked > 0)
        {
            // One save commits the hostnames and all merge changes for the batch together. An
            // exception inside the loop leaves nothing saved.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        return linked;
    }

    /// <summary>Merges RTT-fingerprint clusters built from per-hop observer-median RTT vectors.</summary>
    public async Task<int> ReconcileRttFingerprintClustersAsync(int batchSize, CancellationToken cancellationToken = default)
    {
        if (batchSize <= 0)
        {
            return 0;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Seeds are at most 20 ASNs, largest first, each with more than one hop whose refinement
        // status is Complete.
        var seeds = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .Where(x => x.Asn != null && x.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete)
            .GroupBy(x => x.Asn)
            .Select(g => new { Asn = g.Key, Count = g.Count() })
            .Where(x => x.Count > 1)
            .OrderByDescending(x => x.Count)
            .Take(20)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        var merged = 0;
        foreach (var group in seeds)
        {
            // Up to batchSize hop IPs of this ASN, ordered by IP. Unlike the seed count, this list
            // is not filtered by refinement status.
            var hopIps = await db.AtlasTracerouteHopGeos
                .AsNoTracking()
                .Where(x => x.Asn == group.Asn)
                .OrderBy(x => x.HopIp)
                .Take(batchSize)
                .Select(x => x.HopIp)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            // Fewer than two hops cannot form a cluster.
            if (hopIps.Count < 2)
            {
                continue;
            }

            var vectors = await LoadRttVectorsByHopIpAsync(hopIps, cancellationToken).ConfigureAwait(false);
            // The list position serves as each record's index, the hostname slot is left null, and
            // a hop with no usable medians gets a null vector.
            var records = hopIps
                .Select((ip, index) => new AtlasHopDeviceCorrelation.AtlasHopAliasRecord(
                    ip,
                    index,
                    null,
                    vectors.TryGetValue(ip, out var vector) ? vector : null))
                .ToList();
            var clusters = AtlasHopDeviceCorrelation.AtlasHopAliasCorrelation.BuildClusters(
                records,
                _atlasConfig.RipePairedRttCorrelationMin,
                8);
            foreach (var cluster in clusters)
            {
                // Each cluster is merged in a fresh context and saved on its own. A later
                // cluster's expansion therefore sees earlier saved merges, and a failure keeps the
                // clusters already saved.
                await using var mergeDb = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
                await MergeClustersAsync(mergeDb, cluster, cancellationToken).ConfigureAwait(false);
                await mergeDb.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                // Counts every cluster that BuildClusters returned, even one that
                // MergeClustersAsync ends up skipping because fewer than two rows were found.
                merged++;
            }
        }

        return merged;
    }

    /// <summary>Loads per-observer median RTT vectors keyed by hop IP for RTT-based hop clustering.</summary>
    private async Task<Dictionary<string, IReadOnlyDictionary<int, double>>> LoadRttVectorsByHopIpAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken)
    {
        var medians = await _triangulationRttSampleStore
            .ListHopObserverRttMediansAsync(hopIps, cancellationToken)
            .ConfigureAwait(false);
        if (medians.Count == 0)
        {
            return new Dictionary<string, IReadOnlyDictionary<int, double>>(StringComparer.Ordinal);
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only non-null, non-empty landmark Ids are looked up. With none, the query is skipped and
        // no RIPE median can map to a probe.
        var landmarkIds = medians
            .Where(x => x.LandmarkId is not null && x.LandmarkId != Guid.Empty)
            .Select(x => x.LandmarkId!.Value)
            .Distinct()
            .ToList();
        var landmarks = landmarkIds.Count == 0
            ? []
            : await db.AtlasGeoReferenceTargets
                .AsNoTracking()
                .Where(x => landmarkIds.Contains(x.Id))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Maps each landmark Id to the RIPE probe id parsed from its ExternalId, keeping only
        // positive ids.
        var probeIdByLandmarkId = landmarks
            .Select(x => new
            {
                x.Id,
                Probe = AtlasRipeProbeLandmarkExternalId.TryParse(x.ExternalId, out var pid)
                    ? pid
                    : (int?)null,
            })
            .Where(x => x.Probe is > 0)
            .ToDictionary(x => x.Id, x => x.Probe!.Value);

        var vectors = new Dictionary<string, Dictionary<int, double>>(StringComparer.Ordinal);
        foreach (var median in medians)
        {
            // Non-positive RTT medians are dropped as unusable.
            if (median.RttMs <= 0)
            {
                continue;
            }

            // The observer key is the mapped probe id for a "ripe" median that has a landmark,
            // otherwise the hash code of SourceAgentId. An unmapped landmark yields 0 through
            // GetValueOrDefault, and a non-RIPE median without an agent yields null.
            int? probeId = median.ProbeSourceKind == "ripe" &&
                           median.LandmarkId is not null
                ? probeIdByLandmarkId.GetValueOrDefault(median.LandmarkId.Value)
                : median.SourceAgentId is { } agentId
                    ? agentId.GetHashCode()
                    : null;
            // Both the unmapped case (0) and the no-observer case (null) are skipped, so a hop
            // whose medians all fail here gets no vector.
            if (probeId is null or 0)
            {
                continue;
            }

            if (!vectors.TryGetValue(median.HopIp, out var vector))
            {
                vector = new Dictionary<int, double>();
                vectors[median.HopIp] = vector;
            }

            // A later median for the same hop and observer key overwrites the earlier one.
            vector[probeId.Value] = median.RttMs;
        }

        return vectors.ToDictionary(
            x => x.Key,
            x => (IReadOnlyDictionary<int, double>)x.Value,
            StringComparer.Ordinal);
    }

    /// <summary>
    /// Links one hop with every row sharing its normalized hostname, both saved rows and unsaved
    /// tracked ones. It does not save.
    /// </summary>
    public async Task LinkHopAsync(AlreLioDbContext db, string hopIp, CancellationToken cancellationToken = default)
    {
        // Non-public or non-IPv4 addresses and IPs without a row are ignored.
        if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(hopIp))
        {
            return;
        }

        var row = await db.AtlasTracerouteHopGeos
            .FirstOrDefaultAsync(x => x.HopIp == hopIp, cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            return;
        }

        ApplyNormalizedHostname(row);
        // The set starts with the hop itself, so a merge happens only when at least one peer is
        // found.
        var linkedIps = new HashSet<string>(StringComparer.Ordinal) { hopIp };
        if (!string.IsNullOrWhiteSpace(row.NormalizedHostname))
        {
            var peers = await db.AtlasTracerouteHopGeos
                .AsNoTracking()
                .Where(x => x.NormalizedHostname == row.NormalizedHostname && x.HopIp != hopIp)
                .Select(x => x.HopIp)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var peer in peers)
            {
                linkedIps.Add(peer);
            }

            // Tracked rows may hold a normalized hostname that is not saved yet.
            foreach (var local in db.AtlasTracerouteHopGeos.Local)
            {
                if (local.HopIp != hopIp
                    && string.Equals(local.NormalizedHostname, row.NormalizedHostname, StringComparison.Ordinal))
                {
                    linkedIps.Add(local.HopIp);
                }
            }
        }

        // No peers means nothing to merge. The row's hostname may still have changed and will be
        // saved by the caller.
        if (linkedIps.Count <= 1)
        {
            return;
        }

        await MergeClustersAsync(db, linkedIps.ToList(), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Merges hops and their existing clusters into clusters chosen by the partition rules. Changes
    /// stay tracked in db until the caller saves.
    /// </summary>
    public async Task MergeClustersAsync(
        AlreLioDbContext db,
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default)
    {
        if (hopIps is null || hopIps.Count == 0)
        {
            return;
        }

        // The routability check runs on the raw strings before trimming, and duplicates are then
        // removed by ordinal comparison.
        var seedIps = hopIps
            .Where(AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4)
            .Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (seedIps.Count == 0)
        {
            return;
        }

        // Widening to whole clusters means merging two aliases also pulls in their heads and
        // sibling aliases, so no member keeps pointing at a head that stops being one.
        var expandedIps = await ExpandClusterMemberIpsAsync(db, seedIps, cancellationToken).ConfigureAwait(false);
        // These rows are tracked, so the pointer and geo changes below are picked up by the
        // caller's save.
        var rows = await db.AtlasTracerouteHopGeos
            .Where(x => expandedIps.Contains(x.HopIp))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (rows.Count <= 1)
        {
            return;
        }

        // Each compatible group gets its own head. Rows in different groups are not linked to each
        // other by this call.
        foreach (var group in AtlasHopDeviceClusterMergeRules.PartitionMergeCompatible(rows))
        {
            await MergeClusterGroupAsync(db, group, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task MergeClusterGroupAsync(
        AlreLioDbContext db,
        IReadOnlyList<AtlasTracerouteHopGeoEntity> rows,
        CancellationToken cancellationToken)
    {
        if (rows.Count <= 1)
        {
            return;
        }

        // The head is the first row in SelectCanonicalRow's ordering.
        var canonical = SelectCanonicalRow(rows);
        var canonicalId = canonical.Id;
        // Counts distinct positive ASNs. A group spanning several ASNs is only logged, and the
        // merge still goes ahead.
        if (rows.Select(x => x.Asn).Where(x => x is > 0).Distinct().ToList().Count > 1)
        {
            _logger.LogWarning(
                "Hop device cluster merge linked IPs across different ASNs (canonical hop {HopIp}).",
                canonical.HopIp);
        }

        var now = DateTime.UtcNow;
        foreach (var row in rows)
        {
            ApplyNormalizedHostname(row);
            // The head's pointer is cleared so it stays the root, including when it was an alias
            // of another cluster before.
            if (row.Id == canonicalId)
            {
                row.IdCanonicalTracerouteHopGeo = null;
                row.UpdatedAtUtc = now;
                continue;
            }

            row.IdCanonicalTracerouteHopGeo = canonicalId;
            AtlasHopDeviceGeoRules.ClearAliasGeoFields(row, now);
            row.UpdatedAtUtc = now;
        }

        // Rows whose saved pointer already names the head also get their geo fields cleared.
        await PropagateCanonicalGeoAsync(db, canonicalId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sets only this row's canonical link from its hostname peers. Peers themselves are never
    /// changed, and nothing is saved.
    /// </summary>
    public async Task EnsureDeviceLinkAsync(
        AlreLioDbContext db,
        AtlasTracerouteHopGeoEntity row,
        IReadOnlyList<AtlasTracerouteHopGeoEntity>? pendingRows = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(row);
        ApplyNormalizedHostname(row);
        var now = DateTime.UtcNow;
        // Without a normalized hostname, a row that is an alias has its geo fields cleared while
        // its pointer stays as it was.
        if (string.IsNullOrWhiteSpace(row.NormalizedHostname))
        {
            if (row.IdCanonicalTracerouteHopGeo is not null)
            {
                AtlasHopDeviceGeoRules.ClearAliasGeoFields(row, now);
            }

            return;
        }

        var peers = (await db.AtlasTracerouteHopGeos
            .Where(x => x.NormalizedHostname == row.NormalizedHostname && x.Id != row.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false)).ToList();
        // pendingRows adds unsaved rows with the same hostname that the query could not see,
        // skipping the row itself and peers already found by Id.
        if (pendingRows is not null)
        {
            foreach (var pending in pendingRows)
            {
                if (pending.Id == row.Id
                    || !string.Equals(
                        pending.NormalizedHostname,
                        row.NormalizedHostname,
                        StringComparison.Ordinal)
                    || peers.Any(x => x.Id == pending.Id))
                {
                    continue;
                }

                peers.Add(pending);
            }
        }

        // Peers that the point-to-point check pairs with this row's IP are excluded before
        // choosing a head.
        peers = peers
            .Where(peer => !AtlasHopDeviceCorrelation.AtlasHopPointToPointLink.AreLinked(row.HopIp, peer.HopIp))
            .ToList();
        if (peers.Count == 0)
        {
            row.IdCanonicalTracerouteHopGeo = null;
            return;
        }

        var group = new List<AtlasTracerouteHopGeoEntity>(1 + peers.Count) { row };
        group.AddRange(peers);
        // The Id to link to comes from ResolveDeviceId applied to the row that SelectCanonicalRow
        // picks from this row plus its peers.
        var canonicalId = AtlasHopDeviceGeoRules.ResolveDeviceId(SelectCanonicalRow(group));
        // When this row wins, it becomes a head. Its geo fields and UpdatedAtUtc are left
        // untouched.
        if (row.Id == canonicalId)
        {
            row.IdCanonicalTracerouteHopGeo = null;
            return;
        }

        row.IdCanonicalTracerouteHopGeo = canonicalId;
        AtlasHopDeviceGeoRules.ClearAliasGeoFields(row, now);
        row.UpdatedAtUtc = now;
    }

    /// <summary>
    /// Despite the name, this loads rows whose stored pointer equals canonicalId and clears their
    /// alias geo fields. It copies nothing and does not save.
    /// </summary>
    public async Task PropagateCanonicalGeoAsync(
        AlreLioDbContext db,
        Guid canonicalId,
        CancellationToken cancellationToken = default)
    {
        var aliases = await db.AtlasTracerouteHopGeos
            .Where(x => x.IdCanonicalTracerouteHopGeo == canonicalId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (aliases.Count == 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        foreach (var alias in aliases)
        {
            AtlasHopDeviceGeoRules.ClearAliasGeoFields(alias, now);
        }
    }

    /// <summary>
    /// Finds the cluster of each given IP and runs SplitClusterMember on every member, heads
    /// included, without saving.
    /// </summary>
    public async Task SplitClustersAndClearGeoAsync(
        AlreLioDbContext db,
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default)
    {
        if (hopIps is null || hopIps.Count == 0)
        {
            return;
        }

        var ips = hopIps
            .Where(AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4)
            .Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (ips.Count == 0)
        {
            return;
        }

        // The set makes several IPs from one cluster resolve to a single split.
        var deviceIds = new HashSet<Guid>();
        foreach (var ip in ips)
        {
            var row = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.HopIp == ip, cancellationToken).ConfigureAwait(false);
            if (row is not null)
            {
                deviceIds.Add(AtlasHopDeviceGeoRules.ResolveDeviceId(row));
            }
        }

        if (deviceIds.Count == 0)
        {
            return;
        }

        var now = DateTime.UtcNow;
        foreach (var deviceId in deviceIds)
        {
            var members = await db.AtlasTracerouteHopGeos
                .Where(x => x.Id == deviceId || x.IdCanonicalTracerouteHopGeo == deviceId)
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var member in members)
            {
                AtlasHopDeviceGeoRules.SplitClusterMember(member, now);
            }
        }
    }

    /// <summary>
    /// Maps an alias hop IP to its head's hop IP. Blank input is returned unchanged, and other
    /// input comes back trimmed when there is no alias or no head row.
    /// </summary>
    public async Task<string> ResolveMeasurementHopIpAsync(
        AlreLioDbContext db,
        string hopIp,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(hopIp))
        {
            return hopIp;
        }

        var row = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.HopIp == hopIp.Trim(), cancellationToken).ConfigureAwait(false);
        if (row?.IdCanonicalTracerouteHopGeo is not { } canonicalId)
        {
            return hopIp.Trim();
        }

        var canonical = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == canonicalId, cancellationToken).ConfigureAwait(false);
        return canonical?.HopIp ?? hopIp.Trim();
    }

    /// <summary>
    /// Returns the IPs of the head and all aliases in the given hop's cluster. For example, an
    /// alias A pointing at head H, which also has alias B, yields the IPs of H, A and B. An unknown
    /// IP yields a one-item list with the trimmed input.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListClusterIpsAsync(
        AlreLioDbContext db,
        string hopIp,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(hopIp))
        {
            return [];
        }

        var row = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.HopIp == hopIp.Trim(), cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            return [hopIp.Trim()];
        }

        // A head has a null pointer, so its own Id identifies the cluster.
        var canonicalId = row.IdCanonicalTracerouteHopGeo ?? row.Id;
        var ips = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .Where(x => x.Id == canonicalId || x.IdCanonicalTracerouteHopGeo == canonicalId)
            .Select(x => x.HopIp)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        return ips.Count == 0 ? [hopIp.Trim()] : ips;
    }

    /// <summary>Expands seed hop IPs to all IPv4s belonging to their canonical cluster.</summary>
    private static async Task<HashSet<string>> ExpandClusterMemberIpsAsync(
        AlreLioDbContext db,
        IReadOnlyList<string> seedIps,
        CancellationToken cancellationToken)
    {
        var seedRows = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .Where(x => seedIps.Contains(x.HopIp))
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Each seed maps to its head: the pointer when it is an alias, otherwise its own Id.
        var canonicalIds = new HashSet<Guid>();
        foreach (var row in seedRows)
        {
            if (row.IdCanonicalTracerouteHopGeo is { } canonicalId)
            {
                canonicalIds.Add(canonicalId);
            }
            else
            {
                canonicalIds.Add(row.Id);
            }
        }

        // When no seed has a row, the seeds are returned as they are.
        if (canonicalIds.Count == 0)
        {
            return [.. seedIps];
        }

        var expandedIps = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .Where(x => canonicalIds.Contains(x.Id) || (x.IdCanonicalTracerouteHopGeo != null && canonicalIds.Contains(x.IdCanonicalTracerouteHopGeo.Value)))
            .Select(x => x.HopIp)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Seeds stay in the result even when they have no row.
        var expanded = new HashSet<string>(seedIps, StringComparer.Ordinal);
        foreach (var ip in expandedIps)
        {
            expanded.Add(ip);
        }

        return expanded;
    }

    /// <summary>
    /// Orders rows with RefinementStatusKind 0 first, then those that HasRegisteredCompleteEstimate
    /// (true sorts first under descending order), then the oldest UpdatedAtUtc, then the ordinal
    /// HopIp. For example, two status-0 rows where only one has a registered complete estimate pick
    /// that one. First throws on an empty list.
    /// </summary>
    internal static AtlasTracerouteHopGeoEntity SelectCanonicalRow(IReadOnlyList<AtlasTracerouteHopGeoEntity> rows)
        => rows
            .OrderBy(IsCanonicalCandidate)
            .ThenByDescending(AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate)
            .ThenBy(x => x.UpdatedAtUtc)
            .ThenBy(x => x.HopIp, StringComparer.Ordinal)
            .First();

    /// <summary>
    /// Returns 0 for status 0 so those rows sort ahead of all others.
    /// </summary>
    private static int IsCanonicalCandidate(AtlasTracerouteHopGeoEntity row)
        => row.RefinementStatusKind == 0 ? 0 : 1;
}
