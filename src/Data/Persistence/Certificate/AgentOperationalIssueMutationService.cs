using System.Linq.Expressions;

using Microsoft.EntityFrameworkCore;

using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Agent operational-issue rows: reconciles the reported issue kinds per agent (stale kinds removed,
/// current kinds inserted or updated) and lists the stored issues of an agent ordered by issue kind.
/// </summary>
public sealed class AgentOperationalIssueMutationService : IAgentOperationalIssueMutationService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AgentOperationalIssueMutationService(IDbContextFactory<AlreLioDbContext> dbFactory)
    { _dbFactory = dbFactory; }

    /// <summary>
    /// The caller supplies utcNow, so all rows touched by one report share the same timestamp.
    /// </summary>
    public async Task ReconcileReportedIssuesAsync(Guid idAgent,
        IReadOnlyList<AgentOperationalIssueReport> issues, DateTime utcNow, CancellationToken ct = default)
    {
        if (idAgent == Guid.Empty) { throw new ArgumentException("Agent id is required.", nameof(idAgent)); }
        // Duplicate kinds in one report collapse to the last entry, compared case-sensitively;
        // e.g. [A:"x", B:"y", A:"z"] becomes A:"z", B:"y". An empty list clears all of the agent's
        // rows.
        var desired = issues.GroupBy(i => i.IssueKind, StringComparer.Ordinal).Select(g => g.Last()).ToArray();

        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Load the agent's rows once.
        var existing = await ctx.AgentOperationalIssues.Where(x => x.IdAgent == idAgent)
            .ToListAsync(ct).ConfigureAwait(false);
        var desiredKinds = desired.Select(i => i.IssueKind).ToHashSet(StringComparer.Ordinal);

        // Remove rows for issue kinds no longer detected.
        var stale = existing.Where(r => !desiredKinds.Contains(r.IssueKind));
        foreach (var r in stale) { ctx.AgentOperationalIssues.Remove(r); }

        // Upsert each still-current issue (keyed by issue kind; one issue kind at most one summary).
        foreach (var issue in desired)
        {
            // Matching uses the same ordinal comparison as the grouping, so "Disk" and "disk" are
            // distinct kinds and get separate rows.
            var row = existing.FirstOrDefault(r => string.Equals(r.IssueKind, issue.IssueKind, StringComparison.Ordinal));
            if (row is null)
            {
                ctx.AgentOperationalIssues.Add(new AgentOperationalIssueEntity
                {
                    Id = Guid.NewGuid(), IdAgent = idAgent,
                    IssueKind = issue.IssueKind, Summary = issue.Summary, UpdatedAtUtc = utcNow
                });
            }
            else { row.Summary = issue.Summary; row.UpdatedAtUtc = utcNow; }
        }

        // Removals, inserts and updates are sent in one SaveChanges call, so a failure leaves the
        // stored list unchanged.
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<AgentOperationalIssueReport>> ListByAgentAsync(Guid idAgent, CancellationToken ct = default)
    {
        if (idAgent == Guid.Empty) { throw new ArgumentException("Agent id is required.", nameof(idAgent)); }
        await using var ctx = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Ordering by kind is done by the database, so it follows the column's collation rather
        // than the ordinal comparison used during reconciliation.
        return await ctx.AgentOperationalIssues.AsNoTracking().Where(x => x.IdAgent == idAgent).OrderBy(x => x.IssueKind)
            .Select(x => new AgentOperationalIssueReport(x.IssueKind, x.Summary)).ToListAsync(ct).ConfigureAwait(false);
    }
}
