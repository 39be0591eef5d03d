/*
 * Queues geo triangulation tasks and moves traceroute hop rows through the Pending, Refining and
 * Resolved refinement states. A task is created when the caller supplies an atlas PoP id or when
 * the agent's mesh profile already has one, and it is stored as a Waiting task whose Input holds
 * the payload as JSON. ScanAndEnqueueAsync picks up pending hops that have no coordinates, queues
 * a task for each one and marks the hop Refining. StuckSweepAsync later marks refining hops with
 * coordinates as Resolved once a completed triangulation measurement exists for their IP. Both
 * sweeps use a database context of their own from the factory, while the public create methods use
 * the injected one.
 */
using System.Text.Json;
using AlreLio.Data;
using AlreLio.Shared.Data;
using AlreLio.Shared.Exceptions;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <inheritdoc />
public sealed partial class AtlasGeoTriangulationTaskService : IAtlasGeoTriangulationTaskService
{
    /// <inheritdoc />
    public async Task<Guid> CreateTaskAsync(AtlasGeoTriangulateTaskPayload payload, CancellationToken cancellationToken = default)
    {
        // The id comes from the payload first and from the agent's mesh profile second. If neither
        // supplies one, the result is Guid.Empty.
        var atlasPopId = await ResolveAtlasPopIdAsync(this._db, payload, cancellationToken).ConfigureAwait(false);

        // Guid.Empty is the "no PoP found" signal, so only a real id reaches task creation.
        if (atlasPopId != Guid.Empty)
            return await this.CreateTaskRecordAsync(atlasPopId, payload, cancellationToken).ConfigureAwait(false);
        throw new TaskOperationException("Atlas geo triangulate task requires atlasPopId, or an agent mesh row that already has IdAtlasPop.");
    }

    /// <inheritdoc />
    public async Task<Guid> CreateTaskRecordAsync(
        Guid atlasPopId,
        AtlasGeoTriangulateTaskPayload payload,
        CancellationToken cancellationToken = default)
    {
        return await this.CreateTaskRecordAsync(this._db, atlasPopId, payload, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<int> ScanAndEnqueueAsync(
        int maxParallel,
        CancellationToken cancellationToken)
    {
        // A zero or negative limit is raised to 1. For example, maxParallel = 0 or -3 gives cap =
        // 1, and 4 stays 4.
        var cap = maxParallel <= 0 ? 1 : maxParallel;
        await using var db = await this._dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Collects each agent that has at least one Pending hop, once per agent, so the per-agent
        // work below runs once per agent.
        var agentIds = await db.AtlasTracerouteHopGeos
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending)
            .Select(x => x.IdAgent)
            .Distinct()
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // A single timestamp is shared by every hop update in this sweep.
        var now = DateTime.UtcNow;
        var created = 0;
        // Each agent can add at most cap tasks to the total.
        foreach (var idAgent in agentIds)
            created += await this.EnqueueFinalTriangulateRecordsForAgentAsync(db, idAgent, cap, now, cancellationToken).ConfigureAwait(false);
        // Task creation already saves the shared context, and the hop changes tracked so far go
        // with it. This final save writes the status changes made after the last task was created.
        if (created > 0)
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return created;
    }

    /// <inheritdoc />
    public async Task<int> StuckSweepAsync(CancellationToken cancellationToken)
    {
        // With no RIPE configuration the sweep does nothing and reports zero resolved hops.
        if (!this._agents.IsRipeConfigured)
            return 0;
        await using var db = await this._dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        var resolved = 0;
        // Candidates are Refining hops that already have both coordinates. Only the 200 most
        // recently updated are examined per run, so any others wait for later runs.
        var stuck = await db.AtlasTracerouteHopGeos
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Refining
                && x.Latitude != null
                && x.Longitude != null)
            .OrderByDescending(x => x.UpdatedAtUtc)
            .Take(200)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var hop in stuck)
        {
            // The row that receives the geo data may be a different row from the scanned hop.
            // Every status check and update below applies to that row.
            var write = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken).ConfigureAwait(false);
            // The hop is skipped unless the target row is still Refining and carries an applied
            // coordinate estimate.
            if (write.RefinementStatusKind != AtlasHopRefinementStatusKind.Refining
                || !AtlasHopDeviceGeoRules.HasAppliedCoordinateEstimate(write))
            {
                continue;
            }

            // A hop resolves only when a non-deleted triangulation measurement for its IP has
            // completed and has a completion time.
            var hasWork = await db.AtlasRipeMeasurements
                .AsNoTracking()
                .AnyAsync(
                    x => x.DeletedAt == null
                         && x.PurposeKind == AtlasRipeMeasurementPurpose.GeoTriangulation
                         && x.TargetIpv4 == write.HopIp
                         && x.StatusKind == AtlasRipeMeasurementStatus.Completed
                         && x.CompletedAtUtc != null,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!hasWork)
                continue;
            write.RefinementStatusKind = AtlasHopRefinementStatusKind.Resolved;
            // An existing ResolvedAtUtc is kept, so a row that was resolved before keeps its first
            // resolution time.
            write.ResolvedAtUtc ??= now;
            write.UpdatedAtUtc = now;
            // When the scanned hop is a separate row that is still Refining, it gets the same
            // resolution so the two rows agree.
            if (!ReferenceEquals(hop, write) && hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Refining)
            {
                hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Resolved;
                hop.ResolvedAtUtc ??= now;
                hop.UpdatedAtUtc = now;
            }

            resolved += 1;
        }

        if (resolved > 0)
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return resolved;
    }

    private static async Task<Guid> ResolveAtlasPopIdAsync(
        AlreLioDbContext db,
        AtlasGeoTriangulateTaskPayload payload,
        CancellationToken cancellationToken)
    {
        if (payload.IdAtlasPop is { } idAtlasPop && idAtlasPop != Guid.Empty)
            return idAtlasPop;

        // FirstOrDefaultAsync on a Guid projection returns Guid.Empty when the agent has no
        // profile row with a PoP id.
        return await db.AtlasAgentMeshProfiles
            .AsNoTracking()
            .Where(x => x.IdAgent == payload.IdAgent && x.IdAtlasPop != null)
            .Select(x => x.IdAtlasPop!.Value)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<Guid> CreateTaskRecordAsync(
        AlreLioDbContext db,
        Guid atlasPopId,
        AtlasGeoTriangulateTaskPayload payload,
        CancellationToken cancellationToken)
    {
        // The PoP id is passed as the key for the definition and its schedule.
        var targetDef = await AtlasCatalogueTaskSchedule
            .EnsureDefinitionAndScheduleAsync(db, FullTaskKind.AtlasGeoTriangulate, atlasPopId, cancellationToken)
            .ConfigureAwait(false);

        // This guard stops a definition of another kind from being used for triangulation tasks.
        if (targetDef.FullTaskKind != (int)FullTaskKind.AtlasGeoTriangulate)
            throw new ArgumentException("Stored definition is not AtlasGeoTriangulate", nameof(atlasPopId));

        // The next IdTasks is the highest existing IdTasks for this definition plus one. For
        // example, a highest id of 4 gives 5.
        var nextId = (await db.AlreLioTasks.Where(x => x.IdTaskDefinitions == atlasPopId).MaxAsync(x => (int?)x.IdTasks, cancellationToken) ?? 0) + 1;

        // TimestampFrom and TimestampTo both start at the current time. Input holds the serialized
        // payload, which HasPendingQueuedTaskAsync later parses back.
        var task = new AlreLioTaskEntity
        {
            IdTasks = nextId,
            IdTaskDefinitions = atlasPopId,
            State = TaskState.Waiting,
            Initiator = TaskInitiator.Automated,
            TimestampFrom = DateTime.UtcNow,
            TimestampTo = DateTime.UtcNow,
            Input = JsonSerializer.Serialize(
                payload,
                DataConstants.JsonOptions),
            OutputOverride = string.Empty,
        };

        db.AlreLioTasks.Add(task);
        // Saving here commits the task right away. During a scan it also commits the hop status
        // changes already tracked on the same context.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        // The value returned is the PoP id passed in. It is not the new IdTasks.
        return atlasPopId;
    }

    private async Task<int> EnqueueFinalTriangulateRecordsForAgentAsync(
        AlreLioDbContext db,
        Guid idAgent,
        int maxParallel,
        DateTime now,
        CancellationToken cancellationToken)
    {
        // Only Pending hops with neither coordinate set are chosen, newest first. At most
        // maxParallel of them are taken.
        var hops = await db.AtlasTracerouteHopGeos
            .Where(x => x.IdAgent == idAgent
                && x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending
                && x.Latitude == null
                && x.Longitude == null)
            .OrderByDescending(x => x.UpdatedAtUtc)
            .Take(maxParallel)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var enqueuedCount = 0;
        foreach (var hop in hops)
        {
            // The agent already has a Waiting task, which can include one saved earlier in this
            // loop, so the rest of this agent's hops are left for a later scan.
            if (await this.HasPendingQueuedTaskAsync(db, idAgent, cancellationToken).ConfigureAwait(false))
            {
                break;
            }

            var writeTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken).ConfigureAwait(false);
            // The target row may have moved out of Pending already through another hop, so it is
            // skipped.
            if (writeTarget.RefinementStatusKind != AtlasHopRefinementStatusKind.Pending)
            {
                continue;
            }

            // Accepted, Sent and Completed measurements all block a new task. A hop whose IP
            // already has a finished measurement is not queued again.
            var hasInFlightWork = await db.AtlasRipeMeasurements
                .AsNoTracking()
                .AnyAsync(
                    x => x.DeletedAt == null
                         && x.PurposeKind == AtlasRipeMeasurementPurpose.GeoTriangulation
                         && x.TargetIpv4 == writeTarget.HopIp
                         && (x.StatusKind == AtlasRipeMeasurementStatus.Accepted
                             || x.StatusKind == AtlasRipeMeasurementStatus.Sent
                             || x.StatusKind == AtlasRipeMeasurementStatus.Completed),
                    cancellationToken)
                .ConfigureAwait(false);
            if (hasInFlightWork)
                continue;

            // This is the same lookup as ResolveAtlasPopIdAsync. An agent with no PoP on its
            // profile gets no task.
            var idAtlasPop = await db.AtlasAgentMeshProfiles
                .AsNoTracking()
                .Where(x => x.IdAgent == idAgent && x.IdAtlasPop != null)
                .Select(x => x.IdAtlasPop!.Value)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
            if (idAtlasPop == Guid.Empty)
                continue;
            // The per-agent parallel value in each task payload is fixed at 1. It does not depend
            // on the scan's limit.
            var payload = new AtlasGeoTriangulateTaskPayload
            {
                IdAgent = idAgent,
                IdAtlasPop = idAtlasPop,
                TargetIpToCalculate = writeTarget.HopIp,
                PerAgentMaxParallel = 1,
            };
            await this.CreateTaskRecordAsync(db, idAtlasPop, payload, cancellationToken).ConfigureAwait(false);
            // Once a row is Refining, the Pending filter in the next scan skips it, so each hop is
            // queued once.
            writeTarget.RefinementStatusKind = AtlasHopRefinementStatusKind.Refining;
            writeTarget.UpdatedAtUtc = now;
            // When the scanned hop is a separate row that is still Pending, it moves to Refining
            // along with its write target.
            if (!ReferenceEquals(hop, writeTarget) && hop.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending)
            {
                hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Refining;
                hop.UpdatedAtUtc = now;
            }
            enqueuedCount += 1;
        }

        return enqueuedCount;
    }

    private async Task<bool> HasPendingQueuedTaskAsync(AlreLioDbContext db, Guid idAgent, CancellationToken cancellationToken)
    {
        // The agent id exists only inside the JSON Input. Every Waiting triangulation task is
        // therefore loaded, and the agent match is made in memory.
        var rows = await db.AlreLioTasks
            .Where(
                x => x.State == TaskState.Waiting
                    && x.Def != null
                    && x.Def.FullTaskKindValue == (int)FullTaskKind.AtlasGeoTriangulate)
            .Select(x => x.Input)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        foreach (var rawInput in rows)
        {
            // Blank inputs have no payload and count as no match.
            if (string.IsNullOrWhiteSpace(rawInput))
                continue;
            try
            {
                // A row that parses and names the same agent ends the search with true. A row that
                // fails to parse is skipped and does not stop the search.
                var p = JsonSerializer.Deserialize<AtlasGeoTriangulateTaskPayload>(rawInput, DataConstants.JsonOptions);
                if (p != null && p.IdAgent == idAgent)
                    return true;
            }
            catch (JsonException)
            {
                //ignore malformed queued rows
            }
        }

        // No Waiting task belongs to this agent, so the caller may queue one.
        return false;
    }
}
