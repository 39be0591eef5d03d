/*
 * Keeps one agent's operational alarm in step with its issue rows. Each call reads the agent from
 * a fresh context, checks for any operational issue, and hands the mutation service the complete
 * desired alarm set for that agent: one alarm or none.
 */
namespace AlreLio.Data.Persistence.Certificate;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Pushes the agent-scoped operational alarm to the operator Alarms list.
/// Clears when the agent has no open operational issues.
/// </summary>
public sealed class AgentOperationalAlarmProducer {
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IOperatorAlarmMutationService _alarmMutation;
    private const string AgentOperationalReason = "operational_issue";
    private const string AgentNotificationGroup = "agent_operational";

    public AgentOperationalAlarmProducer(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IOperatorAlarmMutationService alarmMutation) {
        _dbFactory = dbFactory;
        _alarmMutation = alarmMutation;
    }

    /// <summary>
    /// Throws on an empty id before any database work.
    /// </summary>
    public async Task ReconcileForAgentAsync(Guid idAgent, CancellationToken ct = default) {
        if (idAgent == Guid.Empty)
            throw new ArgumentException("Agent id is required.", nameof(idAgent));

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var agent = await db.Agents.AsNoTracking()
            .Where(x => x.Id == idAgent && x.DeletedAt == null)
            .Select(x => new { x.Id, x.Name })
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // A missing or soft-deleted agent returns early, so any alarm already raised for it is
        // left untouched.
        if (agent is null)
            return;

        // Any issue row for the agent counts as open; no status or date filter is applied.
        var hasOpenIssue = await db.AgentOperationalIssues.AsNoTracking()
            .AnyAsync(x => x.IdAgent == idAgent, ct)
            .ConfigureAwait(false);

        // With no issue, an empty set is sent rather than skipping the call.
        var desired = hasOpenIssue
            ? new[] { new OperatorAlarmDesired(AgentOperationalReason, 1) }
            : Array.Empty<OperatorAlarmDesired>();

        await _alarmMutation.ReconcileAsync(
            new OperatorAlarmReconcileRequest(
                "agent",
                agent.Id,
                agent.Name,
                AgentNotificationGroup,
                desired),
            ct).ConfigureAwait(false);
    }
}
