/*
 * Reads the current planner revisions from the database and turns them into list and detail API
 * responses. Both queries join each live revision to its agent, the agent's mesh profile and its
 * site, then project a private row record holding the revision and display names. Mapping happens
 * in memory after each query. The stored plan JSON is parsed through the planner, unreadable JSON
 * is treated as an empty plan, and the planner also decides which entries count as path traces.
 */
using System.Linq;
using AlreLio.Atlas.ClickHouse;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Reads persisted planner output for management APIs (no worker push).
/// </summary>
public sealed class AtlasMeasurementPlanListingService : IAtlasMeasurementPlanListingService
{
    /// <summary>
    /// Each call creates its own short-lived context and disposes it at the end of that call, so no
    /// context is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AtlasMeasurementPlanListingService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<AtlasMeasurementPlanListItemResponse>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Only the live revision is read (the planner soft-deletes earlier ones), so each probe
        // appears once. Inner joins drop revisions whose agent, mesh profile or site row is gone.
        var query =
            from revision in db.AtlasMeasurementPlanRevisions.AsNoTracking()
            join agent in db.Agents.AsNoTracking() on revision.IdAgent equals agent.Id
            join profile in db.AtlasAgentMeshProfiles.AsNoTracking() on agent.Id equals profile.IdAgent
            join pop in db.AtlasPops.AsNoTracking() on profile.IdAtlasPop equals (Guid?)pop.Id
            where revision.DeletedAt == null
            orderby pop.Name ?? string.Empty, agent.Name ?? string.Empty
            select new PlanRevisionRow(revision, agent.Name ?? string.Empty, pop.Name ?? string.Empty);

        // Rows are materialized first; the mapping below, including JSON parsing, runs on the
        // loaded list and keeps the pop-then-agent name order.
        var rows = await query
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        return rows.Select(MapListItem).ToList();
    }

    public async Task<AtlasMeasurementPlanDetailResponse?> FindByAgentAsync(
        Guid agentId,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Uses the same joins and live-revision filter as ListAsync, narrowed to one agent.
        var query =
            from revision in db.AtlasMeasurementPlanRevisions.AsNoTracking()
            join agent in db.Agents.AsNoTracking() on revision.IdAgent equals agent.Id
            join profile in db.AtlasAgentMeshProfiles.AsNoTracking() on agent.Id equals profile.IdAgent
            join pop in db.AtlasPops.AsNoTracking() on profile.IdAtlasPop equals (Guid?)pop.Id
            where revision.DeletedAt == null
            where revision.IdAgent == agentId
            select new PlanRevisionRow(revision, agent.Name ?? string.Empty, pop.Name ?? string.Empty);

        // Returns null when the agent has no live revision or when any joined agent, profile or
        // site row is missing. The query has no ordering, so it takes whichever matching row comes
        // first.
        var row = await query
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        return row is null ? null : MapDetail(row);
    }

    private static AtlasMeasurementPlanListItemResponse MapListItem(PlanRevisionRow row)
    {
        // A plan whose JSON fails to parse maps to an empty entry list instead of throwing, so its
        // counts come out as zero.
        var entries = AtlasMeasurementPlanner.TryDeserializePersistedPlanEntries(
                row.Revision.PlanJson,
                out var parsed)
            ? parsed!
            : [];

        return new AtlasMeasurementPlanListItemResponse
        {
            AgentId = row.Revision.IdAgent,
            AgentName = row.AgentName,
            PopName = row.PopName,
            PlanHash = row.Revision.PlanHash,
            EntryCount = entries.Count,
            PathTraceEntryCount = CountPathTraceEntries(entries),
            PersistedAtUtc = AtlasClickHouseTimestamps.FormatIsoUtcZ(row.Revision.CreatedAtUtc)
        };
    }

    private static AtlasMeasurementPlanDetailResponse MapDetail(PlanRevisionRow row)
    {
        var entries = AtlasMeasurementPlanner.TryDeserializePersistedPlanEntries(
                row.Revision.PlanJson,
                out var parsed)
            ? parsed!
            : [];

        // Same parse-or-empty rule as MapListItem; here every entry is mapped rather than only
        // counted.
        return new AtlasMeasurementPlanDetailResponse
        {
            AgentId = row.Revision.IdAgent,
            AgentName = row.AgentName,
            PopName = row.PopName,
            PlanHash = row.Revision.PlanHash,
            PersistedAtUtc = AtlasClickHouseTimestamps.FormatIsoUtcZ(row.Revision.CreatedAtUtc),
            Entries = entries.Select(MapEntry).ToList()
        };
    }

    /// <summary>
    /// IsPathTrace is not stored on the entry; the planner computes it from the entry's fields each
    /// time.
    /// </summary>
    private static AtlasMeasurementPlanEntryResponse MapEntry(AtlasMeasurementPlanEntry entry) =>
        new()
        {
            TestKey = entry.TestKey,
            ProtocolKind = entry.ProtocolKind,
            IpVersionKind = entry.IpVersionKind,
            TargetHost = entry.TargetHost,
            TargetPort = entry.TargetPort,
            IntervalSeconds = entry.IntervalSeconds,
            SectionKind = entry.SectionKind,
            PathRoundId = entry.PathRoundId,
            IsPathTrace = AtlasMeasurementPlanner.IsPathTraceEntry(entry)
        };

    /// <summary>
    /// Counts the entries the planner classifies as path traces. For example, a plan of 5 entries
    /// with 2 path traces gives 2.
    /// </summary>
    private static int CountPathTraceEntries(IReadOnlyList<AtlasMeasurementPlanEntry> entries) =>
        entries.Count(AtlasMeasurementPlanner.IsPathTraceEntry);

    /// <summary>
    /// Query projection row; agent and site names arrive with null already replaced by an empty
    /// string.
    /// </summary>
    private sealed record PlanRevisionRow(
        AtlasMeasurementPlanRevisionEntity Revision,
        string AgentName,
        string PopName);
}
