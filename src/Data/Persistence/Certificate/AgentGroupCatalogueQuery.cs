/*
 * Serves read-only views of agent groups, their members, the policies reaching an agent and
 * dynamic-group previews. Each method opens its own short-lived database context from the factory
 * and reads without change tracking. The group list loads groups by name and, in a second grouped
 * query, their member counts, then merges the two in memory. Membership can be read from either
 * side, and policies are gathered through an agent's active grants and folded so each policy
 * appears once with the groups that grant it.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Holds no context between calls, only the factory, so each query method is self-contained and
/// calls do not share a context.
/// </summary>
public sealed class AgentGroupCatalogueQuery : IAgentGroupCatalogueQuery
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AgentGroupCatalogueQuery(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<AgentGroupListRow>> ListAsync(CancellationToken ct = default)
    {
        // The context is disposed when the method returns, after the results have been
        // materialised into lists.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var groups = await db.AgentGroups
            .AsNoTracking()
            .OrderBy(g => g.Name)
            .Select(g => new
            {
                g.Id,
                g.Name,
                g.Description,
                g.GroupKind,
                g.ConditionMode,
                g.CreatedAtUtc,
                g.UpdatedAtUtc,
                g.RefreshedAtUtc
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Counts for all groups come from one grouped query rather than one query per group;
        // groups with no membership rows are simply absent from this dictionary.
        var memberCounts = await db.AgentGroupAgents
            .AsNoTracking()
            .GroupBy(m => m.IdAgentGroup)
            .Select(g => new { IdAgentGroup = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.IdAgentGroup, x => x.Count, ct)
            .ConfigureAwait(false);

        // The merge happens in memory: GetValueOrDefault yields 0 for a group missing from the
        // count dictionary, so a group without members shows MemberCount 0 instead of being
        // dropped.
        return groups.Select(g => new AgentGroupListRow
        {
            Id = g.Id,
            Name = g.Name,
            Description = g.Description,
            GroupKind = g.GroupKind,
            ConditionMode = g.ConditionMode,
            CreatedAtUtc = g.CreatedAtUtc,
            UpdatedAtUtc = g.UpdatedAtUtc,
            RefreshedAtUtc = g.RefreshedAtUtc,
            MemberCount = memberCounts.GetValueOrDefault(g.Id)
        }).ToList();
    }

    public async Task<AgentGroupDetailRow?> FindAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // An unknown id returns null here, before the conditions query runs.
        var g = await db.AgentGroups
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id, ct)
            .ConfigureAwait(false);

        if (g is null)
            return null;

        // Conditions are ordered by creation time, so they come back in the order they were added.
        var conditions = await db.AgentGroupConditions
            .AsNoTracking()
            .Where(c => c.IdAgentGroup == id)
            .OrderBy(c => c.CreatedAtUtc)
            .Select(c => new AgentGroupConditionRow
            {
                Id = c.Id,
                Parameter = c.Parameter,
                Regex = c.Regex
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return new AgentGroupDetailRow
        {
            Id = g.Id,
            Name = g.Name,
            Description = g.Description,
            GroupKind = g.GroupKind,
            ConditionMode = g.ConditionMode,
            CreatedAtUtc = g.CreatedAtUtc,
            UpdatedAtUtc = g.UpdatedAtUtc,
            RefreshedAtUtc = g.RefreshedAtUtc,
            Conditions = conditions
        };
    }

    public async Task<IReadOnlyList<AgentGroupMemberRow>> ListMembersAsync(Guid groupId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // An inner join: a membership row whose agent has no matching row in Agents is left out of
        // the result. Sorting by agent name happens in the database query.
        return await db.AgentGroupAgents
            .AsNoTracking()
            .Where(m => m.IdAgentGroup == groupId)
            .Join(
                db.Agents.AsNoTracking(),
                m => m.IdAgent,
                a => a.Id,
                (m, a) => new AgentGroupMemberRow
                {
                    AgentId = a.Id,
                    AgentName = a.Name,
                    SourceKind = m.SourceKind
                })
            .OrderBy(m => m.AgentName)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AgentGroupAffiliationRow>> ListGroupsForAgentAsync(
        Guid agentId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Same inner-join shape as the member list, seen from the agent's side: one row per
        // membership whose group exists, sorted by group name.
        return await db.AgentGroupAgents
            .AsNoTracking()
            .Where(m => m.IdAgent == agentId)
            .Join(
                db.AgentGroups.AsNoTracking(),
                m => m.IdAgentGroup,
                g => g.Id,
                (m, g) => new AgentGroupAffiliationRow
                {
                    GroupId = g.Id,
                    GroupName = g.Name,
                    GroupKind = g.GroupKind,
                    SourceKind = m.SourceKind
                })
            .OrderBy(r => r.GroupName)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AgentPolicyAffiliationRow>> ListPoliciesForAgentAsync(
        Guid agentId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // One timestamp taken before the query, so every grant is judged against the same instant.
        var utcNow = DateTime.UtcNow;

        // Only grants that are active for this agent (not expired, agent in the granting group)
        // count, and only policies that are not deleted.
        var rows = await CertificatePolicyGrantQuery.ActiveGrantsForAgent(db, agentId, utcNow)
            .Join(
                db.AgentGroups.AsNoTracking(),
                grant => grant.IdAgentGroup,
                g => g.Id,
                (grant, g) => new { Grant = grant, Group = g })
            .Join(
                db.CertificatePolicies.AsNoTracking().Where(p => p.DeletedAt == null),
                x => x.Grant.IdCertificatePolicy,
                p => p.Id,
                (x, policy) => new
                {
                    policy.Id,
                    policy.Name,
                    policy.Enabled,
                    policy.Priority,
                    policy.AllowedActions,
                    GroupId = x.Group.Id,
                    GroupName = x.Group.Name
                })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The joins yield one row per grant, so a policy reached through groups A and B arrives
        // twice; grouping by policy id folds that into one row whose GrantingGroups holds A and B.
        // Policy fields are taken from the first row because every row in a group carries the same
        // policy.
        return rows
            .GroupBy(x => x.Id)
            .Select(g =>
            {
                // A GroupBy group always has at least one element, so First cannot throw here.
                var first = g.First();
                // DistinctBy collapses several grants from the same group to a single entry, and
                // granting groups are then sorted by name ignoring case.
                return new AgentPolicyAffiliationRow
                {
                    PolicyId = g.Key,
                    PolicyName = first.Name,
                    Enabled = first.Enabled,
                    Priority = first.Priority,
                    AllowedActions = first.AllowedActions,
                    GrantingGroups = g.Select(x => new AgentPolicyGrantingGroupRow
                        {
                            GroupId = x.GroupId,
                            GroupName = x.GroupName
                        })
                        .DistinctBy(x => x.GroupId)
                        .OrderBy(x => x.GroupName, StringComparer.OrdinalIgnoreCase)
                        .ToList()
                };
            })
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.PolicyName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Runs the matcher against the current data without saving a group, so unsaved conditions can
    /// be tried out before they are stored.
    /// </summary>
    public async Task<IReadOnlyList<AgentGroupMemberRow>> PreviewDynamicAsync(
        AgentGroupConditionMode conditionMode,
        IReadOnlyList<AgentGroupConditionInput> conditions,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // The preview shares AgentGroupDynamicMatcher with whatever else calls it, so a preview
        // shows what that matcher computes for these conditions and mode.
        return await AgentGroupDynamicMatcher
            .ComputeMatchesAsync(db, conditionMode, conditions, ct)
            .ConfigureAwait(false);
    }
}
