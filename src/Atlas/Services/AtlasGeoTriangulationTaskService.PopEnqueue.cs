/*
 * Checks whether an agent's POP may be geo-triangulated and, if so, records a pending
 * "atlas.geo.triangulate" task for it. The agent's mesh profile leads to its POP, and POPs with
 * declared coordinates are rejected. The trigger decides whether timing or earlier completion
 * blocks the request. Inside one transaction, it refuses a second open task for the same POP,
 * updates the POP's triangulation state, then saves the task row and commits.
 */
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasGeoTriangulationTaskService : IAtlasGeoTriangulationTaskService
{
    public async Task<StartAtlasGeoTriangulateResult> EnqueueTriangulationTaskAsync(
        Guid agentId,
        string requestedBy,
        string trigger,
        string? correlationId,
        CancellationToken cancellationToken)
    {
        if (agentId == Guid.Empty)
        {
            throw new ArgumentException("agentId is required.", nameof(agentId));
        }

        if (string.IsNullOrWhiteSpace(requestedBy))
        {
            throw new ArgumentException("requestedBy is required.", nameof(requestedBy));
        }

        if (string.IsNullOrWhiteSpace(trigger))
        {
            throw new ArgumentException("trigger is required.", nameof(trigger));
        }

        // The context is created per call and disposed when the method returns, including when a
        // validation exception is thrown.
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var profile = await db.AtlasAgentMeshProfiles.AsNoTracking().FirstOrDefaultAsync(x => x.IdAgent == agentId, cancellationToken).ConfigureAwait(false);
        if (profile?.IdAtlasPop is null)
        {
            throw new InvalidOperationException("Agent is not linked to a POP.");
        }

        var pop = await db.AtlasPops.AsNoTracking().FirstOrDefaultAsync(x => x.Id == profile.IdAtlasPop, cancellationToken).ConfigureAwait(false);
        // A POP with declared coordinates needs no triangulation, so it is rejected just like a
        // missing POP.
        if (pop is null || AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop))
        {
            throw new InvalidOperationException("POP triangulation does not apply.");
        }

        // A scheduled run passes if the status is Pending or InProgress, or if a refresh is due
        // now; otherwise it throws.
        if (trigger == "scheduled")
        {
            if (pop.GeoTriangulationStatusKind is not (AtlasGeoTriangulationStatusKind.Pending or AtlasGeoTriangulationStatusKind.InProgress)
                && !AtlasPopGeoCoordinates.IsTriangulationRefreshDue(pop, DateTime.UtcNow))
            {
                throw new InvalidOperationException("POP geo triangulation is not due yet.");
            }
        }
        else if (trigger is not ("reset" or "startup") && pop.GeoTriangulatedAtUtc is not null)
        {
            throw new InvalidOperationException("POP geo triangulation is already complete.");
        }

        var popId = profile.IdAtlasPop!.Value;
        // The open-task check, POP update and task insert share this transaction; any throw before
        // CommitAsync leaves it uncommitted when disposed.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        if (await HasOpenTriangulationTaskForPopAsync(db, popId, cancellationToken).ConfigureAwait(false))
        {
            throw new AtlasGeoTriangulationTaskConflictException(
                "A POP geo triangulation task is already queued or running for this POP.");
        }

        // "startup" marks the bootstrap as active, "reset" leaves the POP state as it is, and
        // every other trigger marks the POP pending.
        if (trigger == "startup")
        {
            await MarkPopTriangulationBootstrapActiveAsync(db, popId, cancellationToken).ConfigureAwait(false);
        }
        else if (trigger != "reset")
        {
            await MarkPopPendingAsync(db, popId, cancellationToken).ConfigureAwait(false);
        }

        var now = DateTime.UtcNow;
        var taskId = Guid.NewGuid();
        var payload = AtlasGeoTriangulateTaskPayload.ForPop(agentId, popId, trigger);
        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = taskId,
            TaskType = "atlas.geo.triangulate",
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = requestedBy.Trim(),
            PayloadJson = payload.ToJson(),
            CreatedAt = now,
            CorrelationId = correlationId
        });
        // The insert is saved before the commit so it belongs to the transaction; the returned
        // result carries the new task id.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return new StartAtlasGeoTriangulateResult(agentId, taskId);
    }
}
