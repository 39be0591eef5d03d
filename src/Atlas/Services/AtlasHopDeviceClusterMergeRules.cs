/*
 * Splits hop geo rows into groups that may belong to one device. A pairwise rule says same IP
 * always merges, a point-to-point linked pair never does, and hostname correlation decides the
 * rest. Partitioning compares every pair and joins matches with union-find, so merging is
 * transitive. Only groups of two or more rows are returned.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

internal static class AtlasHopDeviceClusterMergeRules
{
    public static bool CanMerge(AtlasTracerouteHopGeoEntity left, AtlasTracerouteHopGeoEntity right)
    {
        // Identical IPs always belong to the same device.
        if (left.HopIp.Equals(right.HopIp, StringComparison.Ordinal))
        {
            return true;
        }

        // Checked before hostnames, so matching hostnames cannot merge the two ends of a link.
        if (AtlasHopDeviceCorrelation.AtlasHopPointToPointLink.AreLinked(left.HopIp, right.HopIp))
        {
            return false;
        }

        return AtlasHopDeviceCorrelation.AtlasHopHostnameCorrelation.HostnamesAllowMerge(left.Hostname, right.Hostname);
    }

    public static IReadOnlyList<IReadOnlyList<AtlasTracerouteHopGeoEntity>> PartitionMergeCompatible(
        IReadOnlyList<AtlasTracerouteHopGeoEntity> rows)
    {
        if (rows.Count <= 1)
        {
            // A lone row cannot form a group of two or more, so nothing is returned.
            return [];
        }

        // Each index starts as its own root.
        var parent = Enumerable.Range(0, rows.Count).ToArray();

        // Path compression: every visited index is repointed straight at its root, keeping later
        // lookups short.
        int Find(int index)
        {
            if (parent[index] != index)
            {
                parent[index] = Find(parent[index]);
            }

            return parent[index];
        }

        void Union(int left, int right)
        {
            var rootLeft = Find(left);
            var rootRight = Find(right);
            if (rootLeft == rootRight)
            {
                return;
            }

            parent[rootRight] = rootLeft;
        }

        // All n(n-1)/2 pairs are tested; if A merges with B and B with C, all three end up
        // together even when A and C fail CanMerge.
        for (var i = 0; i < rows.Count; i++)
        {
            for (var j = i + 1; j < rows.Count; j++)
            {
                if (CanMerge(rows[i], rows[j]))
                {
                    Union(i, j);
                }
            }
        }

        // Rows inside each group keep their input order.
        var groups = new Dictionary<int, List<AtlasTracerouteHopGeoEntity>>();
        for (var i = 0; i < rows.Count; i++)
        {
            var root = Find(i);
            if (!groups.TryGetValue(root, out var group))
            {
                group = [];
                groups[root] = group;
            }

            group.Add(rows[i]);
        }

        // Singleton groups are dropped, so unmatched rows do not appear in the result.
        return groups.Values
            .Where(group => group.Count > 1)
            .ToList();
    }
}
