/*
 * Decides whether resident agents should still traceroute toward a hop for mesh refinement, either
 * for one PoP or for the hop as a whole. ShouldAssignProbe and HopStillNeedsAnyMeshProbe run the
 * same ordered checks on the hop's geo row. There is no probe if refinement isn't needed or the
 * stored-sample shortcut is blocked. There is a probe if the row needs retriangulation. Otherwise
 * the decision rests on per-PoP sample counts against the threshold of three. MergePopSampleCounts
 * builds the count dictionary keyed by hop IP and PoP that HopStillNeedsAnyMeshProbe reads.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Determines whether resident agents still need explicit traceroutes toward a hop's /32
/// for mesh geolocation refinement.
/// </summary>
internal static partial class AtlasHopMeshRefinementProbeGate
{
    /// <summary>
    /// Minimum stored traceroute samples for a measurement's pinned PoP against a hop /32
    /// before optimizer-assigned mesh probes stop for that pop.
    /// </summary>
    internal const int MinHopRefinementSamplesPerPop = 3;

    /// <summary>
    /// For example, 2 samples returns false (more probes wanted) and 3 returns true.
    /// </summary>
    internal static bool PopHasSufficientHopRefinementSamples(int sampleCount)
        => sampleCount >= MinHopRefinementSamplesPerPop;

    /// <summary>
    /// Stored-sample rows still lacking coordinates stay on the periodic mesh refresh until they
    /// are retriangulated.
    /// </summary>
    internal static bool KeepsPeriodicMeshRefresh(AtlasTracerouteHopGeoEntity geo)
        => AtlasHopGeoRetriangulationRules.NeedsRetriangulation(geo);

    /// <summary>
    /// A null geo skips all three row checks and is decided by popSampleCount alone. The order
    /// matters: a row that needs no mesh refinement returns false even if it would also need
    /// retriangulation.
    /// </summary>
    internal static bool ShouldAssignProbe(
        AtlasTracerouteHopGeoEntity? geo,
        Guid popId,
        int popSampleCount)
    {
        if (geo is not null && !AtlasHopRefinementPlanner.HopNeedsMeshRefinement(geo))
        {
            return false;
        }

        if (geo is not null && AtlasHopGeoRetriangulationRules.BlocksStoredSampleMeshShortcut(geo))
        {
            return false;
        }

        if (geo is not null && KeepsPeriodicMeshRefresh(geo))
        {
            return true;
        }

        return !PopHasSufficientHopRefinementSamples(popSampleCount);
    }

    /// <summary>
    /// A missing (hopIp, popId) key counts as zero samples. When the row checks don't decide, an
    /// empty assignedPopIds list gives false.
    /// </summary>
    internal static bool HopStillNeedsAnyMeshProbe(
        AtlasTracerouteHopGeoEntity? geo,
        string hopIp,
        IReadOnlyList<Guid> assignedPopIds,
        IReadOnlyDictionary<(string HopIp, Guid PopId), int> countsByHopAndPop)
    {
        if (geo is not null && !AtlasHopRefinementPlanner.HopNeedsMeshRefinement(geo))
        {
            return false;
        }

        if (geo is not null && AtlasHopGeoRetriangulationRules.BlocksStoredSampleMeshShortcut(geo))
        {
            return false;
        }

        if (geo is not null && KeepsPeriodicMeshRefresh(geo))
        {
            return true;
        }

        foreach (var popId in assignedPopIds)
        {
            // Returns at the first assigned PoP below the threshold, so a single short PoP is
            // enough to keep the hop probed.
            if (!PopHasSufficientHopRefinementSamples(
                    countsByHopAndPop.GetValueOrDefault((hopIp, popId))))
            {
                return true;
            }
        }

        return false;
    }

    internal static IReadOnlyDictionary<(string HopIp, Guid PopId), int> MergePopSampleCounts(
        IReadOnlyList<AtlasHopRefinementPopSampleRow> rows,
        IReadOnlyDictionary<Guid, Guid> agentIdToPopId)
    {
        var counts = new Dictionary<(string HopIp, Guid PopId), int>();
        foreach (var row in rows)
        {
            // A PoP pinned on the row wins unless it is Guid.Empty. Otherwise the PoP mapped from
            // the source agent is used, and a row that resolves to neither is skipped.
            var popId = row.IdAtlasPop is { } pinned && pinned != Guid.Empty
                ? pinned
                : agentIdToPopId.TryGetValue(row.SourceAgentId, out var resolved)
                    ? resolved
                    : Guid.Empty;
            if (popId == Guid.Empty)
            {
                continue;
            }

            var key = (row.HopIp, popId);
            // Rows with the same hop and PoP are summed, so rows of 1 and 2 samples add up to 3,
            // which meets the threshold.
            counts[key] = counts.GetValueOrDefault(key) + row.SampleCount;
        }

        return counts;
    }
}
