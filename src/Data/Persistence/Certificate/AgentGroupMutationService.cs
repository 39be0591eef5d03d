/*
 * Stores agent groups with their match conditions or hand-picked members, and keeps the member
 * rows of rule-based groups in step with those conditions. Each public call opens its own database
 * context from the factory, so the service keeps no state between calls. Add and update run inside
 * a transaction: they save the group and its conditions first, then recompute dynamic membership,
 * which reads the conditions back from the database. Member rows carry a source kind, so manual
 * and dynamic rows are handled apart. Removal sets DeletedAt instead of deleting rows, and later
 * calls restore such rows rather than duplicating them.
 */
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Persists agent groups, their conditions and manual members, and refreshes dynamic-group membership.
/// </summary>
public sealed class AgentGroupMutationService : IAgentGroupMutationService
{
    /// <summary>
    /// Factory used to create a fresh, short-lived context in every public method; contexts are
    /// never shared across calls.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AgentGroupMutationService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Name is required; conditions are required only for dynamic groups, and manual agent ids are
    /// used only for non-dynamic groups and may be null to create an empty group.
    /// </summary>
    public async Task<AgentGroupEntity> AddAsync(
        string name,
        string? description,
        AgentGroupKind groupKind,
        AgentGroupConditionMode conditionMode,
        IReadOnlyList<AgentGroupConditionInput>? conditions,
        IReadOnlyList<Guid>? manualAgentIds,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name is required.", nameof(name));
        }

        var trimmed = name.Trim();
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Both sides are lowercased after trimming, so " Ops " collides with an existing "OPS".
        var exists = await db.AgentGroups.AnyAsync(g => g.Name.ToLower() == trimmed.ToLower(), ct);
        if (exists)
        {
            throw new InvalidOperationException("An agent group named \"" + trimmed + "\" already exists.");
        }

        var utcNow = DateTime.UtcNow;
        var entity = new AgentGroupEntity
        {
            Id = Guid.NewGuid(),
            Name = trimmed,
            Description = TrimOrNull(description),
            GroupKind = groupKind,
            ConditionMode = conditionMode,
            CreatedAtUtc = utcNow,
            UpdatedAtUtc = utcNow
        };

        // If any step before CommitAsync throws, the transaction is disposed uncommitted and
        // rolled back, so no half-built group remains.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        db.AgentGroups.Add(entity);

        if (groupKind == AgentGroupKind.Dynamic)
        {
            // Throwing here happens after Add but before any save, so nothing reaches the
            // database.
            if (conditions is null)
            {
                throw new ArgumentException("conditions are required for a dynamic group.");
            }

            AgentGroupRuleEvaluator.ValidateConditions(conditions);
            AddConditions(db, entity.Id, conditions, utcNow);
        }
        else if (manualAgentIds is not null)
        {
            await ReplaceManualMembersAsync(db, entity.Id, manualAgentIds, utcNow, ct);
        }

        // Saving first is required because the refresh reloads conditions with a no-tracking
        // query, which would not see conditions that are only added to the context.
        await db.SaveChangesAsync(ct);

        if (groupKind == AgentGroupKind.Dynamic)
        {
            await RefreshDynamicMembershipInContextAsync(db, entity, utcNow, ct);
        }

        await tx.CommitAsync(ct);
        return entity;
    }

    /// <summary>
    /// Null arguments mean "leave unchanged"; a null or whitespace name keeps the old name, while a
    /// whitespace-only description clears it to null.
    /// </summary>
    public async Task<AgentGroupEntity> UpdateAsync(
        Guid id,
        string? name,
        string? description,
        AgentGroupKind? groupKind,
        AgentGroupConditionMode? conditionMode,
        IReadOnlyList<AgentGroupConditionInput>? conditions,
        IReadOnlyList<Guid>? manualAgentIds,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var entity = await db.AgentGroups.FirstOrDefaultAsync(g => g.Id == id, ct)
            ?? throw new InvalidOperationException("Agent group was not found.");

        if (!string.IsNullOrWhiteSpace(name))
        {
            var trimmed = name.Trim();
            // The group itself is excluded, so renaming "ops" to "Ops" passes the duplicate check.
            var dup = await db.AgentGroups.AnyAsync(g => g.Id != id && g.Name.ToLower() == trimmed.ToLower(), ct);
            if (dup)
            {
                throw new InvalidOperationException("An agent group named \"" + trimmed + "\" already exists.");
            }

            entity.Name = trimmed;
        }

        if (description is not null)
        {
            entity.Description = TrimOrNull(description);
        }

        if (groupKind.HasValue)
        {
            entity.GroupKind = groupKind.Value;
        }

        if (conditionMode.HasValue)
        {
            entity.ConditionMode = conditionMode.Value;
        }

        var utcNow = DateTime.UtcNow;
        entity.UpdatedAtUtc = utcNow;

        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Uses the kind after the optional change above, so switching a manual group to dynamic
        // takes this branch.
        if (entity.GroupKind == AgentGroupKind.Dynamic)
        {
            // With null conditions the stored conditions are kept, but membership is still
            // recomputed, for example after a change of condition mode.
            if (conditions is not null)
            {
                AgentGroupRuleEvaluator.ValidateConditions(conditions);
                await SoftDeleteConditionsAsync(db, id, utcNow, ct);
                AddConditions(db, id, conditions, utcNow);
            }

            await db.SaveChangesAsync(ct);
            await RefreshDynamicMembershipInContextAsync(db, entity, utcNow, ct);
        }
        else
        {
            // For a manual group, any leftover dynamic rows are marked deleted on every update;
            // manual rows change only when manualAgentIds is supplied.
            await SoftDeleteDynamicMembersAsync(db, id, utcNow, ct);
            if (manualAgentIds is not null)
            {
                await ReplaceManualMembersAsync(db, id, manualAgentIds, utcNow, ct);
                await db.SaveChangesAsync(ct);
            }
            else
            {
                await db.SaveChangesAsync(ct);
            }
        }

        await tx.CommitAsync(ct);
        return entity;
    }

    /// <summary>
    /// Not transactional; the single SaveChangesAsync writes the group, condition and membership
    /// deletions together, all stamped with the same time.
    /// </summary>
    public async Task DeleteAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var entity = await db.AgentGroups.FirstOrDefaultAsync(g => g.Id == id, ct)
            ?? throw new InvalidOperationException("Agent group was not found.");

        var utcNow = DateTime.UtcNow;
        entity.DeletedAt = utcNow;
        entity.UpdatedAtUtc = utcNow;

        // Soft-delete conditions and memberships.
        var conditions = await db.AgentGroupConditions.Where(c => c.IdAgentGroup == id).ToListAsync(ct);
        foreach (var c in conditions)
        {
            c.DeletedAt = utcNow;
        }

        var memberships = await db.AgentGroupAgents.Where(m => m.IdAgentGroup == id).ToListAsync(ct);
        foreach (var m in memberships)
        {
            m.DeletedAt = utcNow;
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Returns the number of distinct agents that matched; manual groups are rejected.
    /// </summary>
    public async Task<int> RefreshDynamicGroupAsync(Guid groupId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var entity = await db.AgentGroups.FirstOrDefaultAsync(g => g.Id == groupId, ct)
            ?? throw new InvalidOperationException("Agent group was not found.");

        if (entity.GroupKind != AgentGroupKind.Dynamic)
        {
            throw new InvalidOperationException("Only dynamic agent groups can be refreshed.");
        }

        var utcNow = DateTime.UtcNow;

        await using var tx = await db.Database.BeginTransactionAsync(ct);
        var count = await RefreshDynamicMembershipInContextAsync(db, entity, utcNow, ct);
        await tx.CommitAsync(ct);

        return count;
    }

    /// <summary>
    /// Each group is refreshed in its own context and transaction, so a failure part way leaves
    /// earlier groups committed. The total adds per-group counts, so an agent matching two groups
    /// counts twice.
    /// </summary>
    public async Task<int> RefreshAllDynamicGroupsAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        var groupIds = await db.AgentGroups.AsNoTracking()
            .Where(g => g.GroupKind == AgentGroupKind.Dynamic)
            .Select(g => g.Id)
            .ToListAsync(ct);

        var total = 0;
        foreach (var groupId in groupIds)
        {
            total += await RefreshDynamicGroupAsync(groupId, ct);
        }

        return total;
    }

    private static void AddConditions(
        AlreLioDbContext db,
        Guid groupId,
        IReadOnlyList<AgentGroupConditionInput> conditions,
        DateTime utcNow)
    {
        foreach (var c in conditions)
        {
            AgentGroupConditionParameterKindExtensions.FromStorageValue(c.Parameter);

            // Only stages the new rows with trimmed parameter and regex; the caller's
            // SaveChangesAsync persists them.
            db.AgentGroupConditions.Add(new AgentGroupConditionEntity
            {
                Id = Guid.NewGuid(),
                IdAgentGroup = groupId,
                Parameter = c.Parameter.Trim(),
                Regex = c.Regex.Trim(),
                CreatedAtUtc = utcNow
            });
        }
    }

    /// <summary>
    /// Marks every condition row the query returns; persisted by the caller's save.
    /// </summary>
    private static async Task SoftDeleteConditionsAsync(
        AlreLioDbContext db,
        Guid groupId,
        DateTime utcNow,
        CancellationToken ct)
    {
        var existing = await db.AgentGroupConditions
            .Where(c => c.IdAgentGroup == groupId)
            .ToListAsync(ct);

        foreach (var c in existing)
        {
            c.DeletedAt = utcNow;
        }
    }

    /// <summary>
    /// Makes the active manual members equal to the given ids, reusing soft-deleted rows where
    /// possible. Example: rows A active, B deleted, C active and input [B, D, D] give A and C
    /// deleted, B restored, D added.
    /// </summary>
    private static async Task ReplaceManualMembersAsync(
        AlreLioDbContext db,
        Guid groupId,
        IReadOnlyList<Guid> manualAgentIds,
        DateTime utcNow,
        CancellationToken ct)
    {
        // Guid.Empty and duplicates are dropped, so [A, A, Empty, B] becomes [A, B].
        var desired = manualAgentIds
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();

        // Soft-delete all active manual memberships not in desired list.
        var existing = await db.AgentGroupAgents
            .IgnoreQueryFilters()
            .Where(m => m.IdAgentGroup == groupId && m.SourceKind == AgentGroupMemberSourceKind.Manual)
            .ToListAsync(ct);

        foreach (var m in existing)
        {
            if (!desired.Contains(m.IdAgent))
            {
                // The ??= keeps the original deletion time of rows that were already deleted.
                m.DeletedAt ??= utcNow;
            }
            else if (m.DeletedAt.HasValue
                && !existing.Any(o => o != m && o.IdAgent == m.IdAgent && !o.DeletedAt.HasValue))
            {
                // Restore soft-deleted member.
                m.DeletedAt = null;
                // Because rows are restored in place, a second deleted row for the same agent sees
                // the first one as active and stays deleted, so at most one row per agent is
                // revived.
                m.CreatedAtUtc = utcNow;
            }
        }

        // Add new memberships.
        var activeIds = existing
            .Where(m => !m.DeletedAt.HasValue)
            .Select(m => m.IdAgent)
            .ToHashSet();

        foreach (var agentId in desired)
        {
            if (!activeIds.Contains(agentId))
            {
                db.AgentGroupAgents.Add(new AgentGroupAgentEntity
                {
                    Id = Guid.NewGuid(),
                    IdAgentGroup = groupId,
                    IdAgent = agentId,
                    SourceKind = AgentGroupMemberSourceKind.Manual,
                    CreatedAtUtc = utcNow
                });
            }
        }
    }

    /// <summary>
    /// Recomputes dynamic members from the stored conditions, stamps RefreshedAtUtc and saves; the
    /// caller provides the transaction. Example: rows A and B, matches {B, C} leave A deleted,
    /// restore B, insert C and return 2.
    /// </summary>
    private static async Task<int> RefreshDynamicMembershipInContextAsync(
        AlreLioDbContext db,
        AgentGroupEntity entity,
        DateTime utcNow,
        CancellationToken ct)
    {
        var conditions = await db.AgentGroupConditions.AsNoTracking()
            .Where(c => c.IdAgentGroup == entity.Id)
            .OrderBy(c => c.CreatedAtUtc)
            .Select(c => new AgentGroupConditionInput
            {
                Parameter = c.Parameter,
                Regex = c.Regex
            })
            .ToListAsync(ct);

        // With no conditions the group ends with no active dynamic members and returns 0, yet is
        // still stamped as refreshed.
        if (conditions.Count == 0)
        {
            // No conditions — soft-delete all dynamic members.
            await SoftDeleteDynamicMembersAsync(db, entity.Id, utcNow, ct);
            entity.RefreshedAtUtc = utcNow;
            entity.UpdatedAtUtc = utcNow;
            await db.SaveChangesAsync(ct);
            return 0;
        }

        var matches = await AgentGroupDynamicMatcher.ComputeMatchesAsync(
            db,
            entity.ConditionMode,
            conditions,
            ct);

        var matchIds = matches.Select(m => m.AgentId).ToHashSet();

        // Soft-delete all dynamic members; matching ones are restored below.
        await SoftDeleteDynamicMembersAsync(db, entity.Id, utcNow, ct);

        // Add or restore matching dynamic members.
        var existing = await db.AgentGroupAgents
            .IgnoreQueryFilters()
            .Where(m => m.IdAgentGroup == entity.Id && m.SourceKind == AgentGroupMemberSourceKind.Dynamic)
            .ToListAsync(ct);

        foreach (var agentId in matchIds)
        {
            // If an agent has several dynamic rows, only the first found is restored.
            var existingRow = existing.FirstOrDefault(m => m.IdAgent == agentId);
            if (existingRow is not null)
            {
                existingRow.DeletedAt = null;
                existingRow.CreatedAtUtc = utcNow;
            }
            else
            {
                db.AgentGroupAgents.Add(new AgentGroupAgentEntity
                {
                    Id = Guid.NewGuid(),
                    IdAgentGroup = entity.Id,
                    IdAgent = agentId,
                    SourceKind = AgentGroupMemberSourceKind.Dynamic,
                    CreatedAtUtc = utcNow
                });
            }
        }

        entity.RefreshedAtUtc = utcNow;
        entity.UpdatedAtUtc = utcNow;
        await db.SaveChangesAsync(ct);

        // Counts distinct matched agents, not rows touched.
        return matchIds.Count;
    }

    /// <summary>
    /// Overwrites DeletedAt on every row returned, unlike the manual path, which keeps earlier
    /// deletion times; changes are saved by the caller.
    /// </summary>
    private static async Task SoftDeleteDynamicMembersAsync(
        AlreLioDbContext db,
        Guid groupId,
        DateTime utcNow,
        CancellationToken ct)
    {
        var dynamicMembers = await db.AgentGroupAgents
            .Where(m => m.IdAgentGroup == groupId && m.SourceKind == AgentGroupMemberSourceKind.Dynamic)
            .ToListAsync(ct);

        foreach (var m in dynamicMembers)
        {
            m.DeletedAt = utcNow;
        }
    }

    /// <summary>
    /// Whitespace-only input becomes null rather than an empty string.
    /// </summary>
    private static string? TrimOrNull(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Synchronous entry point that blocks on RefreshAllDynamicGroupsAsync through
    /// SyncOverAsync.Run and returns the same total.
    /// </summary>
    public int RefreshAllDynamicGroups(CancellationToken ct = default) =>
        SyncOverAsync.Run(() => RefreshAllDynamicGroupsAsync(ct));
}
