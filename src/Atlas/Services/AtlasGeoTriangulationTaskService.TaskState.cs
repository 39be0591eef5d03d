/*
 * Holds the state-changing helpers behind geo-triangulation tasks. They pick pops eligible at
 * startup, move a pop's triangulation status between Pending and InProgress, and claim, complete
 * or fail rows in the task table. They also add or strip triangulation entries in the measurement
 * plans persisted for a pop's agents. Static helpers save through the context the caller passes
 * in, while instance methods open their own short-lived context from the factory or go through the
 * planner.
 */
using AlreLio.Data;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasGeoTriangulationTaskService : IAtlasGeoTriangulationTaskService
{
    /// <summary>
    /// Minimum interval before the same hop IP is submitted for triangulation again.
    /// </summary>
    internal static readonly TimeSpan HopTriangulationCooldown = TimeSpan.FromDays(7);

    /// <summary>
    /// Returns one (pop, agent) pair per unlocated, not failed pop that has at least one agent,
    /// with the oldest-triangulated pops first.
    /// </summary>
    private async Task<IReadOnlyList<(Guid GeoTriangulationPopId, Guid AgentId)>> ListStartupEligiblePopAgentsAsync(
        CancellationToken cancellationToken)
    {
        // One context serves the pop query and every per-pop agent lookup below, and it is
        // disposed when the method returns.
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // A null GeoTriangulatedAtUtc sorts as DateTime.MinValue, so pops never triangulated come
        // before any that have a timestamp.
        var popIds = await db.AtlasPops.AsNoTracking()
            .Where(pop => pop.DeclaredLatitude == null && pop.DeclaredLongitude == null)
            .Where(pop => pop.GeoTriangulationStatusKind != AtlasGeoTriangulationStatusKind.Failed)
            .OrderBy(pop => pop.GeoTriangulatedAtUtc ?? DateTime.MinValue)
            .Select(pop => pop.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);

        var results = new List<(Guid, Guid)>(popIds.Count);
        foreach (var popId in popIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Ordering by IdAgent makes the chosen agent the lowest id, so repeated calls pick the
            // same agent for an unchanged pop.
            var agentId = await db.AtlasAgentMeshProfiles.AsNoTracking()
                .Where(x => x.IdAtlasPop == popId)
                .OrderBy(x => x.IdAgent)
                .Select(x => x.IdAgent)
                .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false);
            // FirstOrDefaultAsync yields Guid.Empty when the pop has no mesh profile, so such pops
            // are dropped and the result can be shorter than popIds.
            if (agentId != Guid.Empty)
                results.Add((popId, agentId));
        }

        return results;
    }

    private static async Task MarkPopTriangulationBootstrapActiveAsync(
        AlreLioDbContext db,
        Guid popId,
        CancellationToken cancellationToken)
    {
        var pop = await db.AtlasPops.FirstOrDefaultAsync(x => x.Id == popId, cancellationToken).ConfigureAwait(false);
        // A missing pop, or one that already has declared coordinates, is left unchanged and
        // nothing is saved.
        if (pop is null || AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop))
            return;

        pop.GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.InProgress;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task MarkPopPendingAsync(AlreLioDbContext db, Guid popId, CancellationToken cancellationToken)
    {
        var pop = await db.AtlasPops.FirstOrDefaultAsync(x => x.Id == popId, cancellationToken).ConfigureAwait(false);
        if (pop is null || AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop))
            return;
        // A pop that has a triangulation timestamp and ended Failed keeps Failed. A Failed pop
        // with no timestamp is still reset to Pending.
        if (pop.GeoTriangulatedAtUtc.HasValue &&
            pop.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.Failed)
            return;

        pop.GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.Pending;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<bool> TryClaimPendingTaskAsync(
        AlreLioDbContext db,
        Guid pendingId,
        DateTime startedAt,
        CancellationToken cancellationToken)
    {
        try
        {
            // This is a conditional update run in the database. Only a Pending row whose
            // ExecuteAfterUtc is null or not later than startedAt becomes Running. If another
            // claimant got there first, or ExecuteAfterUtc is later than startedAt, zero rows
            // change and the method returns false.
            var updated = await db.Tasks
                .Where(t => t.Id == pendingId
                            && t.Status == AlreLioTaskStatus.Pending
                            && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt))
                .ExecuteUpdateAsync(
                    s => s.SetProperty(t => t.Status, AlreLioTaskStatus.Running)
                        .SetProperty(t => t.StartedAt, startedAt)
                        .SetProperty(t => t.ErrorMessage, (string?)null),
                    cancellationToken).ConfigureAwait(false);
            return updated > 0;
        }
        catch (Exception ex) when (ex is NotSupportedException or InvalidOperationException)
        {
            // Used when the provider rejects ExecuteUpdateAsync with one of these exceptions. It
            // re-checks the same conditions on a tracked entity and applies the same three changes
            // through SaveChangesAsync.
            var pending = await db.Tasks.FirstOrDefaultAsync(
                t => t.Id == pendingId
                     && t.Status == AlreLioTaskStatus.Pending
                     && (t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt),
                cancellationToken).ConfigureAwait(false);
            if (pending is null)
                return false;

            pending.Status = AlreLioTaskStatus.Running;
            pending.StartedAt = startedAt;
            pending.ErrorMessage = null;
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
    }

    private static async Task CompleteTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string payloadJson,
        CancellationToken cancellationToken)
    {
        // The task must be tracked by db for SaveChangesAsync to write these changes. Any earlier
        // error text is cleared along with the status change.
        task.PayloadJson = payloadJson;
        task.Status = AlreLioTaskStatus.Completed;
        task.CompletedAt = DateTime.UtcNow;
        task.ErrorMessage = null;
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task FailTaskAsync(
        AlreLioDbContext db,
        AlreLioTaskEntity task,
        string errorMessage,
        CancellationToken cancellationToken)
    {
        task.Status = AlreLioTaskStatus.Failed;
        task.CompletedAt = DateTime.UtcNow;
        // The message passes through SanitizeTaskError before it is stored, so the saved text can
        // differ from what the caller passed.
        task.ErrorMessage = ManagementApiErrors.SanitizeTaskError(errorMessage);
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task PersistTriangulationPlansForPopAsync(Guid popId, CancellationToken cancellationToken)
    {
        var agentIds = await ListAgentIdsForPopAsync(popId, cancellationToken).ConfigureAwait(false);
        foreach (var agentId in agentIds)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each agent attached to the pop gets its plan rebuilt and persisted one at a time.
            // Cancellation is checked between agents, so a cancelled run can leave some agents
            // updated and others not.
            var plan = await _planner.BuildPlanForAgentPreservingPathTracesAsync(
                    agentId,
                    true,
                    cancellationToken)
                .ConfigureAwait(false);
            await _planner.PersistPlanAsync(agentId, plan, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task StripTriangulationFromPopAgentsAsync(Guid popId, CancellationToken cancellationToken)
    {
        var agentIds = await ListAgentIdsForPopAsync(popId, cancellationToken).ConfigureAwait(false);
        foreach (var agentId in agentIds)
        {
            // Agents are handled in sequence, and an agent with no persisted plan is skipped
            // inside the call.
            await StripTriangulationFromAgentPlanAsync(agentId, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task StripTriangulationFromAgentPlanAsync(Guid agentId, CancellationToken cancellationToken)
    {
        var plan = await _planner.GetPersistedPlanAsync(agentId, cancellationToken).ConfigureAwait(false);
        if (plan is null)
            return;

        // Keeps every entry that IsTriangulationEntry does not flag, in its original order.
        var entries = plan.Entries
            .Where(entry => !AtlasMeasurementPlanner.IsTriangulationEntry(entry))
            .ToList();
        // If nothing was removed, nothing is written, so the persisted plan and its hash stay as
        // they were.
        if (entries.Count == plan.Entries.Count)
            return;

        // The hash is rebuilt from the remaining entries. For example, a plan of 5 entries with 2
        // triangulation entries is persisted as 3 entries with a new hash.
        var recomputed = AtlasMeasurementPlanner.RecomputeHash(entries);
        await _planner.PersistPlanAsync(agentId, recomputed, cancellationToken).ConfigureAwait(false);
    }

    private async Task<IReadOnlyList<Guid>> ListAgentIdsForPopAsync(Guid popId, CancellationToken cancellationToken)
    {
        // An empty id returns an empty list without opening a database context.
        if (popId == Guid.Empty)
            return [];

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Distinct keeps an agent with several mesh profiles for the same pop from being rebuilt
        // or stripped twice.
        return await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.IdAtlasPop == popId)
            .Select(x => x.IdAgent)
            .Distinct()
            .ToListAsync(cancellationToken).ConfigureAwait(false);
    }
}
