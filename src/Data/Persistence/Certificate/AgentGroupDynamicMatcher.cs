/*
 * Computes dynamic group members by validating and compiling the conditions once, loading all
 * agents by name plus observations keyed by agent, then testing each agent's name, hostname, OS
 * and kernel through the rule evaluator. Matches are returned as dynamic member rows in name
 * order.
 */
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Calcule les membres d’un groupe agent dynamique à partir des OnAgent d’un rôle (CA ou certificat) :
/// toutes les conditions proviennent des OnAgent ; pas d’application ni de condition supplémentaire sur le rôle.
/// </summary>
internal static class AgentGroupDynamicMatcher
{
    public static async Task<IReadOnlyList<AgentGroupMemberRow>> ComputeMatchesAsync(
        AlreLioDbContext db,
        AgentGroupConditionMode conditionMode,
        IReadOnlyList<AgentGroupConditionInput> conditions,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(conditions);
        AgentGroupRuleEvaluator.ValidateConditions(conditions);

        // Each regex is compiled once here so the per-agent loop reuses it.
        var compiled = conditions
            .Select(c => (Cond: c, Rx: AgentGroupRuleEvaluator.CompileRegex(c.Regex)))
            .ToList();

        var agentRows = await db.Agents.AsNoTracking()
            .OrderBy(a => a.Name)
            .Select(a => new { a.Id, a.Name })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // ToDictionaryAsync throws on a duplicate key, so this requires at most one observation
        // row per agent.
        var latestObs = await db.AgentObservations.AsNoTracking()
            .ToDictionaryAsync(o => o.IdAgent, o => o, ct)
            .ConfigureAwait(false);

        var list = new List<AgentGroupMemberRow>();
        foreach (var a in agentRows)
        {
            // An agent with no observation gets null, so hostname, OS and kernel reach the
            // evaluator as null.
            latestObs.TryGetValue(a.Id, out var last);
            var matches = AgentGroupRuleEvaluator.Matches(
                conditionMode, compiled, a.Name, last?.Hostname, last?.OS, last?.OSKernel);
            if (!matches)
                continue;

            list.Add(new AgentGroupMemberRow
            {
                AgentId = a.Id,
                AgentName = a.Name,
                SourceKind = AgentGroupMemberSourceKind.Dynamic,
            });
        }

        return list;
    }
}
