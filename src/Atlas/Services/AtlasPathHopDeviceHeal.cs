/*
 * Reassigns the canonical (device) address of path hops that were wrongly merged with another
 * device, and returns a new list. Each hop is checked on its own first: if its address and its
 * canonical address are linked across a point-to-point link, it gets its own address as canonical
 * and loses its geo data. Otherwise the hop is split if its canonical address is in a set gathered
 * across the whole path. That set holds canonical addresses shared by several hops whose hostnames
 * either all fail to normalize or normalize to more than one distinct name. Input hops are never
 * changed; split hops are copies.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

internal static class AtlasPathHopDeviceHeal
{
    public static IReadOnlyList<AtlasPathHopResponse> SplitMisassignedCanonicalHops(
        IReadOnlyList<AtlasPathHopResponse> hops)
    {
        // Empty input comes back as the same instance, with no grouping or copying.
        if (hops.Count == 0)
        {
            return hops;
        }

        // Fewer than two hops cannot share a canonical address, so grouping is skipped and only
        // the point-to-point check can split.
        var canonicalsToSplit = hops.Count >= 2
            ? CollectCanonicalsToSplit(hops)
            : new HashSet<string>();

        return hops.Select(hop =>
        {
            // Time-exceeded from a neighboring interface on a point-to-point link is another
            // device, not the same router under a different address.
            if (ShouldSplitPointToPointNeighbor(hop))
            {
                return CloneHopWithCanonicalHopIp(hop, hop.HopIp, clearGeo: true);
            }

            // A bogon/MPLS responder momentarily assigned to a public router is not that
            // router's address on the path — it belongs to its own unknown device so CLUE
            // does not inherit the public hop's geo (e.g. 100.64.0.8 on Paris NTT).
            return canonicalsToSplit.Count > 0
                && hop.CanonicalHopIp is not null
                && canonicalsToSplit.Contains(hop.CanonicalHopIp)
                    ? CloneHopWithCanonicalHopIp(hop, hop.HopIp)
                    : hop;
        }).ToList();
    }

    private static bool ShouldSplitPointToPointNeighbor(AtlasPathHopResponse hop)
    {
        // A missing address or canonical address, or a canonical address equal to the hop's own
        // address, leaves nothing to split.
        if (string.IsNullOrWhiteSpace(hop.HopIp)
            || string.IsNullOrWhiteSpace(hop.CanonicalHopIp)
            || hop.CanonicalHopIp.Equals(hop.HopIp, StringComparison.Ordinal))
        {
            return false;
        }

        return AtlasHopDeviceCorrelation.AtlasHopPointToPointLink.AreLinked(hop.HopIp, hop.CanonicalHopIp);
    }

    private static HashSet<string> CollectCanonicalsToSplit(
        IReadOnlyList<AtlasPathHopResponse> hops)
    {
        var canonicalsToSplit = new HashSet<string>(StringComparer.Ordinal);

        // Hops without a canonical address are left out, and grouping is ordinal, so addresses
        // that differ only in case form separate groups.
        foreach (var group in hops
            .Where(hop => !string.IsNullOrWhiteSpace(hop.CanonicalHopIp))
            .GroupBy(hop => hop.CanonicalHopIp!, StringComparer.Ordinal))
        {
            var groupHops = group.ToList();
            // A canonical address used by a single hop is left as is.
            if (groupHops.Count <= 1)
            {
                continue;
            }

            var normalizedHostnames = groupHops
                .Select(hop => AtlasHopDeviceCorrelation.AtlasHopHostnameCorrelation.Normalize(hop.Hostname))
                .ToList();

            var distinctNamedHostnames = normalizedHostnames
                .Where(hostname => hostname is not null)
                .Distinct(StringComparer.Ordinal)
                .Count();

            // A group of two hops with normalized hostnames "a" and "b" gives two distinct names
            // and is split. A group with "a", "a" and null gives one name and is not all unnamed,
            // so it is kept. A group where every hostname is null is split.
            var allUnnamed = normalizedHostnames.All(hostname => hostname is null);
            var multipleNamedDevices = groupHops.Count > 1 && distinctNamedHostnames > 1;

            if (multipleNamedDevices || allUnnamed)
            {
                canonicalsToSplit.Add(group.Key);
            }
        }

        return canonicalsToSplit;
    }

    /// <summary>
    /// Copies every field and replaces the canonical address. With clearGeo set, latitude,
    /// longitude, city and country are nulled and the refinement status is set to NotNeeded instead
    /// of being copied.
    /// </summary>
    private static AtlasPathHopResponse CloneHopWithCanonicalHopIp(
        AtlasPathHopResponse hop,
        string canonicalHopIp,
        bool clearGeo = false)
    {
        return new AtlasPathHopResponse
        {
            HopIndex = hop.HopIndex,
            HopIp = hop.HopIp,
            CanonicalHopIp = canonicalHopIp,
            Hostname = hop.Hostname,
            Latitude = clearGeo ? null : hop.Latitude,
            Longitude = clearGeo ? null : hop.Longitude,
            City = clearGeo ? null : hop.City,
            CountryCode = clearGeo ? null : hop.CountryCode,
            CarrierKind = hop.CarrierKind,
            RefinementStatusKind = clearGeo
                ? Shared.Persistence.Atlas.AtlasHopRefinementStatusKind.NotNeeded
                : hop.RefinementStatusKind,
            RttMs = hop.RttMs,
            LossPercent = hop.LossPercent,
            RefinementSampleCount = hop.RefinementSampleCount
        };
    }
}
