/*
 * Plans which mesh agents should probe which traceroute hop IPs to refine their geolocation.
 * RefreshAssignmentsAsync rebuilds the whole plan from recent traceroute hops and stored pending
 * hops. RegisterHopsForRefinementAsync adds hops on demand and withdraws eligible ones that no
 * longer need probes. ListEntriesForAgentAsync turns one agent's assigned hops into plan entries,
 * re-checking each hop against current per-PoP sample counts. All three share an in-memory
 * agent-to-hops map and an overlay store of active hops, so an agent gets entries only after a
 * refresh or registration has filled both.
 */
using AlreLio.Data;
using AlreLio.Persistence;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasHopRefinementPlanner : IAtlasHopRefinementPlanner
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasTracerouteStoreService _tracerouteStore;
    private readonly IAtlasTracerouteHopGeolocationService _hopGeolocation;
    private readonly IAtlasHopRefinementSampleAggregator _hopRefinementSampleAggregator;
    private readonly AtlasHopRefinementPlanOverlayStore _overlayStore;
    /// <summary>
    /// Caps the hops evaluated per refresh, applied both to each source list and to their merged
    /// union.
    /// </summary>
    private const int MaxActiveHops = 50;
    /// <summary>
    /// Caps agents per hop in normal mode; assign-all mode lifts the cap to int.MaxValue, which
    /// SelectAgentsForHop treats as "every PoP".
    /// </summary>
    private const int MaxAgentsPerHop = 12;
    /// <summary>
    /// Agent id to the hop IPs it should probe, compared ordinally. Cleared on refresh, extended by
    /// registration, pruned by DeactivateHopAssignments, read by ListEntriesForAgentAsync.
    /// </summary>
    private readonly Dictionary<Guid, HashSet<string>> _assignments = new();

    public AtlasHopRefinementPlanner(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasTracerouteHopGeolocationService hopGeolocation,
        IAtlasHopRefinementSampleAggregator hopRefinementSampleAggregator,
        AtlasHopRefinementPlanOverlayStore overlayStore)
    {
        _dbFactory = dbFactory;
        _tracerouteStore = tracerouteStore;
        _hopGeolocation = hopGeolocation;
        _hopRefinementSampleAggregator = hopRefinementSampleAggregator;
        _overlayStore = overlayStore;
    }

    public Task<string> RefreshAssignmentsAsync(
        ITaskCycleProgress? progress = null,
        CancellationToken cancellationToken = default) =>
        RefreshAssignmentsCoreAsync(progress, cancellationToken);

    private async Task<string> RefreshAssignmentsCoreAsync(
        ITaskCycleProgress? progress,
        CancellationToken cancellationToken)
    {
        // Up to 50 hop IPs seen in traceroutes over the last seven days.
        var recentHopIps = await _tracerouteStore.ListRecentHopIpsAsync(TimeSpan.FromDays(7), MaxActiveHops, cancellationToken).ConfigureAwait(false);
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Stored hops still awaiting refinement (Pending or InProgress), most recently updated
        // first, capped like the recent list.
        var pendingDbHopIps = await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending
                     || x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress)
            .Where(x => x.RefinementStatusKind != AtlasHopRefinementStatusKind.NotNeeded)
            .OrderByDescending(x => x.UpdatedAtUtc)
            .Select(x => x.HopIp)
            .Take(MaxActiveHops)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Recent traceroute hops come first, so after ordinal de-duplication and the cap of 50
        // they win over stored pending hops; e.g. 50 recent hops leave no room for any stored
        // ones.
        var hopIps = recentHopIps
            .Concat(pendingDbHopIps)
            .Distinct(StringComparer.Ordinal)
            .Take(MaxActiveHops)
            .ToList();
        var pending = new List<string>();
        // Opening phase report; the total is null rather than 0 when there is nothing to evaluate.
        await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
            progress,
            AlreLioTaskTypes.AtlasHopRefinementPlan,
            "Hop refinement plan: evaluate hops",
            0,
            hopIps.Count > 0 ? hopIps.Count : null,
            cancellationToken,
            unit: "hops").ConfigureAwait(false);
        var processed = 0;
        foreach (var hopIp in hopIps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            processed++;
            // Non-public or non-IPv4 hops are skipped but still count as processed, so
            // hops_evaluated counts every candidate, not only probed ones.
            if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(hopIp))
            {
                continue;
            }

            var geo = await _hopGeolocation.ResolveOrEnqueueAsync(hopIp, cancellationToken).ConfigureAwait(false);
            // Hops whose geo record needs no mesh refinement are not planned.
            if (!HopNeedsMeshRefinement(geo))
            {
                continue;
            }

            pending.Add(hopIp);
            // Intermediate reports fire only when the running count is a multiple of ten and the
            // current hop was just added; the report after the loop gives the final figures.
            if (processed % 10 == 0)
            {
                await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
                    progress,
                    AlreLioTaskTypes.AtlasHopRefinementPlan,
                    "Hop refinement plan: evaluate hops",
                    processed,
                    hopIps.Count,
                    cancellationToken,
                    unit: "hops",
                    counters: new Dictionary<string, int> { ["pending_hops"] = pending.Count }).ConfigureAwait(false);
            }
        }

        // The overlay receives the pending set before assignments are rebuilt, and the map is
        // cleared so agents keep no hops from an earlier plan.
        _overlayStore.SetActiveHops(pending);
        _assignments.Clear();
        await AssignAgentsToHopsAsync(pending, assignAllMeshPops: false, cancellationToken).ConfigureAwait(false);
        await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
            progress,
            AlreLioTaskTypes.AtlasHopRefinementPlan,
            "Hop refinement plan: evaluate hops",
            processed,
            hopIps.Count > 0 ? hopIps.Count : null,
            cancellationToken,
            unit: "hops",
            counters: new Dictionary<string, int> { ["pending_hops"] = pending.Count }).ConfigureAwait(false);

        var counters = new Dictionary<string, int>
        {
            ["hops_evaluated"] = processed,
            ["pending_hops"] = pending.Count,
        };
        // Without a progress sink the result is the literal "{}".
        return progress?.BuildCompletedPayload(
            AlreLioTaskTypes.AtlasHopRefinementPlan,
            "Hop refinement plan complete",
            counters,
            "hops") ?? "{}";
    }

    public async Task RegisterHopsForRefinementAsync(
        IReadOnlyList<string> hopIps,
        bool assignAllMeshPops = false,
        CancellationToken cancellationToken = default)
    {
        // Keeps public routable IPv4 entries, trims them and removes ordinal duplicates; an empty
        // result or no usable observers ends the call with nothing changed.
        var eligible = hopIps
            .Where(AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4)
            .Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (eligible.Count == 0)
        {
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var observers = await LoadObserversAsync(db, cancellationToken).ConfigureAwait(false);
        if (observers.Count == 0)
        {
            return;
        }

        // Cached geo lookups only; a hop with no cached record is absent from the map and is
        // treated as still needing refinement below.
        var geoByHop = await _hopGeolocation.ResolveManyCachedAsync(eligible, cancellationToken).ConfigureAwait(false);
        var popSamples = await _hopRefinementSampleAggregator.ListPopHopRefinementSampleCountsAsync(eligible, cancellationToken).ConfigureAwait(false);
        var profileByAgent = observers.ToDictionary(x => x.AgentId, x => x.PopId);
        // Sample counts are keyed by (hop IP, PoP id), using the agent-to-PoP map built from the
        // observers.
        var popSampleCounts = AtlasHopMeshRefinementProbeGate.MergePopSampleCounts(popSamples, profileByAgent);
        var maxAgentsPerHop = assignAllMeshPops ? int.MaxValue : MaxAgentsPerHop;
        var needsRefinement = new List<string>();
        foreach (var hopIp in eligible)
        {
            geoByHop.TryGetValue(hopIp, out var geo);
            if (geo is not null && !HopNeedsMeshRefinement(geo))
            {
                continue;
            }

            // Maps the selected agents back to their PoPs so the gate can judge whether those PoPs
            // still lack samples for this hop.
            var assigned = SelectAgentsForHop(observers, hopIp, maxAgentsPerHop)
                .Select(agentId => observers.First(o => o.AgentId == agentId).PopId)
                .Distinct()
                .ToList();
            // In assign-all mode the sample gate is skipped and every hop not already excluded by
            // its geo record is kept.
            if (!assignAllMeshPops
                && !AtlasHopMeshRefinementProbeGate.HopStillNeedsAnyMeshProbe(geo, hopIp, assigned, popSampleCounts))
            {
                continue;
            }

            needsRefinement.Add(hopIp);
        }

        // Only in normal mode, eligible hops that did not qualify are withdrawn from the overlay
        // and from every agent's set, so agents stop receiving probes for them.
        if (!assignAllMeshPops)
        {
            var needsRefinementSet = new HashSet<string>(needsRefinement, StringComparer.Ordinal);
            foreach (var hopIp in eligible)
            {
                if (!needsRefinementSet.Contains(hopIp))
                {
                    DeactivateHopAssignments(hopIp);
                }
            }
        }

        if (needsRefinement.Count == 0)
        {
            return;
        }

        // Qualifying hops are added to the overlay and to agent sets without clearing existing
        // assignments.
        _overlayStore.RegisterActiveHops(needsRefinement);
        await AssignAgentsToHopsAsync(needsRefinement, assignAllMeshPops, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AtlasMeasurementPlanEntry>> ListEntriesForAgentAsync(
        Guid agentId,
        CancellationToken cancellationToken = default)
    {
        // Agents with no assigned hops get an empty list without touching the database.
        if (!_assignments.TryGetValue(agentId, out var hops) || hops.Count == 0)
        {
            return Array.Empty<AtlasMeasurementPlanEntry>();
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var profile = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .FirstOrDefaultAsync(x => x.IdAgent == agentId, cancellationToken)
            .ConfigureAwait(false);
        // An agent without a mesh profile or without a PoP on it cannot be matched to sample
        // counts, so it gets nothing.
        if (profile?.IdAtlasPop is not { } measuringPopId)
        {
            return Array.Empty<AtlasMeasurementPlanEntry>();
        }

        var hopList = hops.ToList();
        var geoByHop = await _hopGeolocation.ResolveManyCachedAsync(hopList, cancellationToken).ConfigureAwait(false);
        var popSamples = await _hopRefinementSampleAggregator.ListPopHopRefinementSampleCountsAsync(hopList, cancellationToken).ConfigureAwait(false);
        var profileByAgent = await LoadAgentPopMapAsync(db, cancellationToken).ConfigureAwait(false);
        var popSampleCounts = AtlasHopMeshRefinementProbeGate.MergePopSampleCounts(popSamples, profileByAgent);
        var stillNeedingProbe = new HashSet<string>(StringComparer.Ordinal);
        foreach (var hopIp in hopList)
        {
            geoByHop.TryGetValue(hopIp, out var geo);
            // Missing (hop, PoP) pairs count as zero samples.
            var sampleCount = popSampleCounts.GetValueOrDefault((hopIp, measuringPopId));
            // A hop stays in the plan if the gate still wants a probe from this PoP, or if it is
            // InProgress and still active in the overlay, so in-flight refinements keep their
            // probes.
            if (AtlasHopMeshRefinementProbeGate.ShouldAssignProbe(geo, measuringPopId, sampleCount)
                || (geo is not null
                    && geo.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress
                    && _overlayStore.IsActiveHop(hopIp)))
            {
                stillNeedingProbe.Add(hopIp);
            }
        }

        // The overlay builds the entries, limited to the hops that passed the check above.
        return _overlayStore.ListForAgent(agentId, stillNeedingProbe);
    }

    /// <summary>
    /// True for Pending or InProgress hops, or when the gate keeps the hop on periodic mesh
    /// refresh.
    /// </summary>
    internal static bool HopNeedsMeshRefinement(AtlasTracerouteHopGeoEntity geo) =>
        geo.RefinementStatusKind is AtlasHopRefinementStatusKind.Pending or AtlasHopRefinementStatusKind.InProgress
        || AtlasHopMeshRefinementProbeGate.KeepsPeriodicMeshRefresh(geo);

    private void DeactivateHopAssignments(string hopIp)
    {
        _overlayStore.DeactivateHop(hopIp);
        // The keys are copied first because removing entries while enumerating the dictionary's
        // live key collection would throw.
        foreach (var agentId in _assignments.Keys.ToList())
        {
            if (!_assignments.TryGetValue(agentId, out var hops))
            {
                continue;
            }

            hops.Remove(hopIp);
            // Agents left with no hops are dropped, which ListEntriesForAgentAsync then treats as
            // having nothing assigned.
            if (hops.Count == 0)
            {
                _assignments.Remove(agentId);
            }
        }
    }

    private async Task AssignAgentsToHopsAsync(
        IReadOnlyList<string> hopIps,
        bool assignAllMeshPops,
        CancellationToken cancellationToken)
    {
        // Empty hop lists and a lack of observers return early; after a refresh this leaves the
        // map empty.
        if (hopIps.Count == 0)
        {
            return;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var observers = await LoadObserversAsync(db, cancellationToken).ConfigureAwait(false);
        if (observers.Count == 0)
        {
            return;
        }

        var maxAgentsPerHop = assignAllMeshPops ? int.MaxValue : MaxAgentsPerHop;
        foreach (var hopIp in hopIps)
        {
            // Each selected agent gets an ordinal hop set created on first use; adding a hop twice
            // has no effect.
            foreach (var agentId in SelectAgentsForHop(observers, hopIp, maxAgentsPerHop))
            {
                if (!_assignments.TryGetValue(agentId, out var set))
                {
                    set = new HashSet<string>(StringComparer.Ordinal);
                    _assignments[agentId] = set;
                }

                set.Add(hopIp);
            }
        }
    }

    private static List<Guid> SelectAgentsForHop(
        IReadOnlyList<(Guid AgentId, Guid PopId, string CountryCode, double Lat, double Lon)> observers,
        string hopIp,
        int limit)
    {
        // One representative per PoP, the agent with the lowest id, ordered by PoP id. The
        // selection depends only on the observers, so every hop in one call gets the same agents.
        var ordered = observers
            .GroupBy(x => x.PopId)
            .Select(g => g.OrderBy(x => x.AgentId).First())
            .OrderBy(x => x.PopId);
        // Assign-all mode returns every PoP's representative in PoP id order.
        if (limit == int.MaxValue)
        {
            return ordered.Select(x => x.AgentId).ToList();
        }

        // OrderBy is a stable sort, so PoPs sort by country code with PoP id order kept within a
        // country; e.g. PoPs A(US), B(DE), C(US) give B, A, C before the cap is applied.
        return ordered
            .OrderBy(x => x.CountryCode, StringComparer.Ordinal)
            .Take(limit)
            .Select(x => x.AgentId)
            .ToList();
    }

    /// <summary>
    /// Agent-to-PoP map over every profile that has a PoP; ToDictionary throws if two profiles
    /// share an agent id.
    /// </summary>
    private static async Task<IReadOnlyDictionary<Guid, Guid>> LoadAgentPopMapAsync(
        AlreLioDbContext db,
        CancellationToken cancellationToken)
    {
        var profiles = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.IdAtlasPop != null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return profiles.ToDictionary(x => x.IdAgent, x => x.IdAtlasPop!.Value);
    }

    /// <summary>
    /// Observers are agents whose profile names a PoP that exists and has effective coordinates;
    /// profiles failing either check are left out.
    /// </summary>
    private static async Task<IReadOnlyList<(Guid AgentId, Guid PopId, string CountryCode, double Lat, double Lon)>> LoadObserversAsync(
        AlreLioDbContext db,
        CancellationToken cancellationToken)
    {
        var profiles = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.IdAtlasPop != null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // PoPs are fetched in one query for the distinct ids in use rather than once per profile.
        var popIds = profiles.Select(x => x.IdAtlasPop!.Value).Distinct().ToList();
        var pops = await db.AtlasPops.AsNoTracking()
            .Where(x => popIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, cancellationToken)
            .ConfigureAwait(false);

        var list = new List<(Guid, Guid, string, double, double)>();
        foreach (var profile in profiles)
        {
            if (!profile.IdAtlasPop.HasValue)
            {
                continue;
            }

            if (!pops.TryGetValue(profile.IdAtlasPop.Value, out var pop))
            {
                continue;
            }

            // Coordinates come from AtlasPopGeoCoordinates.Effective; a PoP lacking either
            // latitude or longitude excludes its agents.
            var (lat, lon) = AtlasPopGeoCoordinates.Effective(pop);
            if (!lat.HasValue || !lon.HasValue)
            {
                continue;
            }

            list.Add((profile.IdAgent, profile.IdAtlasPop.Value, pop.CountryCode, lat.Value, lon.Value));
        }

        return list;
    }
}
