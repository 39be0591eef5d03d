/*
 * Maintains full-mesh path-trace measurements between POPs. For each POP it picks one
 * representative agent: sentinel roles rank first, then the oldest profile, among agents whose
 * latest network inventory yields a public IPv4. Every agent at a POP with such an address then
 * gets a path-trace entry toward every other POP's representative.
 * EnsurePopPairPathTracePlansAsync drives the flow: it loads representatives and per-POP agents,
 * builds the desired entries per agent, and for each agent replaces only the path-trace part of
 * its persisted plan, leaving other entries untouched. The static helpers take a caller-owned
 * context and share the same latest-inventory and role-priority rules.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Keeps mesh agents measuring every peer POP representative (full-mesh POP pairwise path traces).
/// </summary>
public sealed class AtlasPopPathTracePlanService : IAtlasPopPathTracePlanService
{
    /// <summary>
    /// Each run of EnsurePopPairPathTracePlansAsync creates its own context from this factory and
    /// disposes it when the run ends; plan reads and writes go through planner instead.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
    private readonly IAtlasMeasurementPlanner planner;
    private readonly ILogger<AtlasPopPathTracePlanService> logger;

    public AtlasPopPathTracePlanService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasMeasurementPlanner planner,
        ILogger<AtlasPopPathTracePlanService> logger)
    {
        this.dbFactory = dbFactory;
        this.planner = planner;
        this.logger = logger;
    }

    /// <summary>
    /// Returns the number of agents whose plan was rewritten.
    /// </summary>
    public async Task<int> EnsurePopPairPathTracePlansAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var reps = await ListPopRepresentativesWithPublicEgressAsync(db, cancellationToken).ConfigureAwait(false);
        // With one representative or none there is no pair to trace, so the run ends here and
        // existing path entries are left as they are rather than cleared.
        if (reps.Count < 2)
            return 0;

        var agentsByPopId = await ListPopAgentsWithPublicEgressByPopIdAsync(db, cancellationToken).ConfigureAwait(false);

        // One round id is stamped on every entry built in this run, so all agents' entries from
        // one run share it.
        var planPathRoundId = Guid.NewGuid();
        var desiredByAgent = BuildDesiredPathTraceEntriesByAgent(reps, agentsByPopId, planPathRoundId);

        // Seeds an empty list for every agent with a live POP-assigned profile, including agents
        // lacking a public IPv4 that the builder never saw. Persisting an empty list strips their
        // path-trace entries. TryAdd keeps lists already built.
        foreach (var agentId in await db.AtlasAgentMeshProfiles.AsNoTracking()
                     .Where(x => x.DeletedAt == null && x.IdAtlasPop != null)
                     .Select(x => x.IdAgent)
                     .Distinct()
                     .ToListAsync(cancellationToken).ConfigureAwait(false))
        {
            desiredByAgent.TryAdd(agentId, new List<AtlasMeasurementPlanEntry>());
        }

        var updatedAgents = 0;
        foreach (var (agentId, desiredPathEntries) in desiredByAgent)
        {
            // Cancellation is checked between agents; plans already persisted earlier in the loop
            // stay updated.
            cancellationToken.ThrowIfCancellationRequested();

            if (await ReplacePathTraceEntriesAsync(agentId, desiredPathEntries, cancellationToken)
                    .ConfigureAwait(false))
            {
                updatedAgents++;
            }
        }

        // Logs only when at least one plan changed, so idle runs stay quiet.
        if (updatedAgents > 0)
        {
            logger.LogInformation(
                "Refreshed POP pair path trace plan entries on {Count} mesh agent(s) ({PopCount} POPs).",
                updatedAgents,
                reps.Count);
        }

        return updatedAgents;
    }

    /// <summary>
    /// Returns true when it persisted a new plan. Non-path-trace entries from the persisted plan
    /// are kept and placed ahead of the desired path entries, and the hash is recomputed over the
    /// merged list. With no persisted plan, the new plan holds only the desired entries.
    /// </summary>
    private async Task<bool> ReplacePathTraceEntriesAsync(
        Guid agentId,
        IReadOnlyList<AtlasMeasurementPlanEntry> desiredPathEntries,
        CancellationToken cancellationToken)
    {
        var hasUnsupportedLegacyRevision = await planner
            .HasUnsupportedLegacyPlanRevisionAsync(agentId, cancellationToken)
            .ConfigureAwait(false);

        var persisted = await planner.GetPersistedPlanAsync(agentId, cancellationToken).ConfigureAwait(false);
        var nonPathTraceEntries = persisted?.Entries
            .Where(entry => !AtlasMeasurementPlanner.IsPathTraceEntry(entry))
            .ToList()
            ?? [];

        var currentPathEntries = persisted is not null
            ? AtlasMeasurementPlanner.ExtractPathTraceEntries(persisted.Entries)
            : Array.Empty<AtlasMeasurementPlanEntry>();

        // An agent with an unsupported legacy revision is rewritten even when its path entries
        // match. Two empty lists match, so an agent with nothing to trace and no path entries is
        // skipped.
        if (PathTraceEntriesMatch(currentPathEntries, desiredPathEntries) && !hasUnsupportedLegacyRevision)
            return false;

        var merged = AtlasMeasurementPlanner.RecomputeHash(nonPathTraceEntries.Concat(desiredPathEntries).ToList());
        await planner.PersistPlanAsync(agentId, merged, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Example: for POPs A &lt; B &lt; C, an agent at B gets two entries, toward A's representative
    /// as Return and toward C's as Outbound, while an agent at A gets B and C as Outbound. Entries
    /// target the other POP's representative agent and its public IPv4, not each agent there. Every
    /// agent listed in agentsByPopId gets a list, which is empty when its POP has no
    /// representative.
    /// </summary>
    internal static Dictionary<Guid, List<AtlasMeasurementPlanEntry>> BuildDesiredPathTraceEntriesByAgent(
        IReadOnlyList<PopRepresentative> reps,
        IReadOnlyDictionary<Guid, IReadOnlyList<Guid>> agentsByPopId,
        Guid? planPathRoundId = null)
    {
        // When the caller omits the id, a fresh one is generated for this call.
        var pathRoundId = planPathRoundId ?? Guid.NewGuid();
        // Sorting by POP id fixes the source/target indexes, so the direction of a pair is stable
        // between runs. For POPs A < B, agents at A trace B as Outbound and agents at B trace A as
        // Return.
        var orderedReps = reps.OrderBy(rep => rep.PopId).ToList();
        var desiredByAgent = new Dictionary<Guid, List<AtlasMeasurementPlanEntry>>();

        foreach (var pair in agentsByPopId.Values)
        {
            foreach (var agentId in pair)
            {
                desiredByAgent.TryAdd(agentId, new List<AtlasMeasurementPlanEntry>());
            }
        }

        for (var sourceIndex = 0; sourceIndex < orderedReps.Count; sourceIndex++)
        {
            var source = orderedReps[sourceIndex];
            // A POP with a representative but no listed agents is skipped as a source yet still
            // serves as a target for other POPs.
            if (!agentsByPopId.TryGetValue(source.PopId, out var sourceAgents) || sourceAgents.Count == 0)
                continue;

            for (var targetIndex = 0; targetIndex < orderedReps.Count; targetIndex++)
            {
                if (sourceIndex == targetIndex)
                    continue;

                var target = orderedReps[targetIndex];
                var direction = sourceIndex < targetIndex
                    ? AtlasPathDirectionKind.Outbound
                    : AtlasPathDirectionKind.Return;

                foreach (var sourceAgentId in sourceAgents)
                {
                    // The lookup cannot miss, because every id in sourceAgents was seeded above
                    // from the same map.
                    desiredByAgent[sourceAgentId].Add(
                        AtlasMeasurementPlanner.BuildPathTraceEntry(
                            target.AgentId,
                            target.PublicIpv4,
                            direction,
                            pathRoundId));
                }
            }
        }

        foreach (var entries in desiredByAgent.Values)
        {
            // Ordinal TestKey order makes each list deterministic; PathTraceEntriesMatch compares
            // by position, so only a persisted list in the same order compares equal.
            entries.Sort((a, b) => string.CompareOrdinal(a.TestKey, b.TestKey));
        }

        return desiredByAgent;
    }

    /// <summary>
    /// Compares position by position on TestKey, TargetHost, ProtocolKind, IntervalSeconds and
    /// PathRoundId only. Other fields are ignored, and the same entries in a different order do not
    /// match.
    /// </summary>
    internal static bool PathTraceEntriesMatch(
        IReadOnlyList<AtlasMeasurementPlanEntry> current,
        IReadOnlyList<AtlasMeasurementPlanEntry> desired)
    {
        if (current.Count != desired.Count)
            return false;

        for (var index = 0; index < current.Count; index++)
        {
            var a = current[index];
            var b = desired[index];
            if (!string.Equals(a.TestKey, b.TestKey, StringComparison.Ordinal) ||
                !string.Equals(a.TargetHost, b.TargetHost, StringComparison.Ordinal) ||
                a.ProtocolKind != b.ProtocolKind ||
                a.IntervalSeconds != b.IntervalSeconds ||
                a.PathRoundId != b.PathRoundId)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns just the agent id of TryResolveRepresentativeAsync's pick, or null when that POP has
    /// no representative.
    /// </summary>
    internal static async Task<Guid?> TryResolveRepresentativeAgentIdAsync(
        AlreLioDbContext db,
        Guid popId,
        CancellationToken cancellationToken)
        => (await TryResolveRepresentativeAsync(db, popId, cancellationToken).ConfigureAwait(false))?.AgentId;

    /// <summary>
    /// Batch form of the representative pick: two queries cover all POPs, then the same role
    /// priority is applied per POP. POPs with no eligible agent are absent from the result, and
    /// duplicate input ids collapse to one key.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<Guid, Guid>> TryResolveRepresentativeAgentIdsAsync(
        AlreLioDbContext db,
        IReadOnlyList<Guid> popIds,
        CancellationToken cancellationToken)
    {
        if (popIds.Count == 0)
            return new Dictionary<Guid, Guid>();

        var distinctPopIds = popIds.Distinct().ToList();

        var profiles = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.DeletedAt == null && x.IdAtlasPop != null && distinctPopIds.Contains(x.IdAtlasPop.Value))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (profiles.Count == 0)
            return new Dictionary<Guid, Guid>();

        var agentIds = profiles.Select(x => x.IdAgent).Distinct().ToList();
        var latestByAgent = GroupLatestInventoriesByAgentId(
            await db.AtlasAgentNetworkInventories.AsNoTracking()
                .Where(x => x.DeletedAt == null && agentIds.Contains(x.IdAgent))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false));

        var result = new Dictionary<Guid, Guid>(distinctPopIds.Count);
        foreach (var popId in distinctPopIds)
        {
            // PopSentinel ranks 0, SubnetSentinel 1 and any other role 2; ties go to the earliest
            // CreatedAtUtc. The first profile whose latest inventory yields a public IPv4 wins,
            // and the loop breaks.
            foreach (var profile in profiles
                         .Where(x => x.IdAtlasPop == popId)
                         .OrderBy(x => x.RoleKind == AtlasMeshRoleKind.PopSentinel ? 0
                             : x.RoleKind == AtlasMeshRoleKind.SubnetSentinel ? 1
                             : 2)
                         .ThenBy(x => x.CreatedAtUtc))
            {
                // Only the latest inventory counts, so an agent whose newest snapshot lacks a
                // public IPv4 is passed over even if an older snapshot had one.
                if (!latestByAgent.TryGetValue(profile.IdAgent, out var inventory)
                    || AtlasMeshPathTraceTaskService.ResolvePublicIpv4(inventory) is null)
                {
                    continue;
                }

                result[popId] = profile.IdAgent;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Returns the highest-priority live profile of one POP whose latest inventory resolves a
    /// public IPv4, together with that address; returns null when the POP has no profiles or none
    /// qualifies.
    /// </summary>
    internal static async Task<PopRepresentative?> TryResolveRepresentativeAsync(
        AlreLioDbContext db,
        Guid popId,
        CancellationToken cancellationToken)
    {
        var profiles = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.DeletedAt == null && x.IdAtlasPop == popId)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (profiles.Count == 0)
            return null;

        var agentIds = profiles.Select(x => x.IdAgent).ToList();
        var latestByAgent = GroupLatestInventoriesByAgentId(
            await db.AtlasAgentNetworkInventories.AsNoTracking()
                .Where(x => agentIds.Contains(x.IdAgent))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false));

        // Example: with a PopSentinel lacking a public IPv4 and a SubnetSentinel that has one, the
        // PopSentinel ranks first but is skipped, so the SubnetSentinel becomes the
        // representative.
        foreach (var profile in profiles.OrderBy(x => x.RoleKind == AtlasMeshRoleKind.PopSentinel ? 0
                     : x.RoleKind == AtlasMeshRoleKind.SubnetSentinel ? 1
                     : 2).ThenBy(x => x.CreatedAtUtc).ToList())
        {
            if (!latestByAgent.TryGetValue(profile.IdAgent, out var inventory))
                continue;

            var publicIpv4 = AtlasMeshPathTraceTaskService.ResolvePublicIpv4(inventory);
            if (publicIpv4 is null)
                continue;

            return new PopRepresentative(popId, profile.IdAgent, publicIpv4);
        }

        return null;
    }

    /// <summary>
    /// Groups by POP id every live POP-assigned agent whose latest inventory resolves a public
    /// IPv4; POPs with no such agent are absent from the result.
    /// </summary>
    internal static async Task<IReadOnlyDictionary<Guid, IReadOnlyList<Guid>>> ListPopAgentsWithPublicEgressByPopIdAsync(
        AlreLioDbContext db,
        CancellationToken cancellationToken)
    {
        var profiles = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.DeletedAt == null && x.IdAtlasPop != null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (profiles.Count == 0)
            return new Dictionary<Guid, IReadOnlyList<Guid>>();

        var agentIds = profiles.Select(x => x.IdAgent).Distinct().ToList();
        var latestByAgent = GroupLatestInventoriesByAgentId(
            await db.AtlasAgentNetworkInventories.AsNoTracking()
                .Where(x => x.DeletedAt == null && agentIds.Contains(x.IdAgent))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false));

        var result = new Dictionary<Guid, List<Guid>>();
        foreach (var profile in profiles)
        {
            if (!latestByAgent.TryGetValue(profile.IdAgent, out var inventory))
                continue;

            if (AtlasMeshPathTraceTaskService.ResolvePublicIpv4(inventory) is null)
                continue;

            // The query filter guarantees IdAtlasPop is non-null here.
            var popId = profile.IdAtlasPop!.Value;
            if (!result.TryGetValue(popId, out var agentIdsForPop))
            {
                agentIdsForPop = [];
                result[popId] = agentIdsForPop;
            }

            agentIdsForPop.Add(profile.IdAgent);
        }

        // Ids within each POP are sorted, so source agents and the entries built from them come in
        // a stable order between runs.
        return result.ToDictionary(
            pair => pair.Key,
            pair => (IReadOnlyList<Guid>)pair.Value.OrderBy(id => id).ToList());
    }

    /// <summary>
    /// Resolves one representative per distinct live POP with one lookup per POP, drops POPs
    /// without one, and sorts the rest by PopId. Returns an empty list when no profile is
    /// POP-assigned.
    /// </summary>
    internal static async Task<IReadOnlyList<PopRepresentative>> ListPopRepresentativesWithPublicEgressAsync(
        AlreLioDbContext db,
        CancellationToken cancellationToken)
    {
        var popIds = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.DeletedAt == null && x.IdAtlasPop != null)
            .Select(x => x.IdAtlasPop!.Value)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        if (popIds.Count == 0)
            return Array.Empty<PopRepresentative>();

        var reps = new List<PopRepresentative>();
        foreach (var popId in popIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rep = await TryResolveRepresentativeAsync(db, popId, cancellationToken).ConfigureAwait(false);
            if (rep is not null)
                reps.Add(rep);
        }

        return reps.OrderBy(x => x.PopId).ToList();
    }

    /// <summary>
    /// Keeps, for each agent, the row with the greatest CollectedAtUtc. An agent with no rows gets
    /// no key, and callers treat it as ineligible.
    /// </summary>
    private static Dictionary<Guid, AtlasAgentNetworkInventoryEntity> GroupLatestInventoriesByAgentId(
        IReadOnlyList<AtlasAgentNetworkInventoryEntity> rows)
        => rows
            .GroupBy(x => x.IdAgent)
            .ToDictionary(group => group.Key, group => group.OrderByDescending(x => x.CollectedAtUtc).First());

    /// <inheritdoc />
    public int EnsurePopPairPathTracePlans(CancellationToken cancellationToken = default)
        => AlreLio.Shared.Hosting.SyncOverAsync.Run(() => EnsurePopPairPathTracePlansAsync(cancellationToken));

    /// <summary>
    /// PublicIpv4 comes from the representative's latest inventory and is passed to
    /// BuildPathTraceEntry for every entry aimed at this POP.
    /// </summary>
    internal sealed record PopRepresentative(Guid PopId, Guid AgentId, string PublicIpv4);
}
