/*
 * Assigns mesh agent profiles that have no POP to a POP by grouping them on the public IPv4
 * resolved from each agent's network inventory. For each egress address it reuses the POP of an
 * already mapped agent with the same address, or else creates a Candidate POP whose geo
 * triangulation is Pending. All assignments are saved in one SaveChanges call. Then one
 * triangulation task is requested per assigned POP, and scheduled tasks that are due are enqueued.
 * ReclassifyPopAsync resets one POP's confidence from whether it has declared coordinates. Each
 * public method creates and disposes its own DbContext.
 */
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// POP classification: declared POP location when set, otherwise import/mesh agents are co-located by shared
/// public egress IPv4 (automated, subject to later RIPEstat geo triangulation refinement).
/// </summary>
public sealed class AtlasPopClassificationService : IAtlasPopClassificationService
{
    private IDbContextFactory<AlreLioDbContext> dbFactory;

    private IAtlasGeoTriangulationTaskService triangulationTasks;

    public AtlasPopClassificationService(IDbContextFactory<AlreLioDbContext> dbFactory, IAtlasGeoTriangulationTaskService triangulationTasks)
    {
        this.dbFactory = dbFactory;
        this.triangulationTasks = triangulationTasks;
    }
    public async Task ClassifyPendingAgentsAsync(CancellationToken cancellationToken = default)
    {
        AlreLioDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The profiles are loaded with tracking so that setting IdAtlasPop below is written by
            // the later SaveChangesAsync.
            List<AtlasAgentMeshProfileEntity> unmapped = await db.AtlasAgentMeshProfiles
                .Where(x => x.IdAtlasPop == null)
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);
            if (unmapped.Count == 0)
            {
                return;
            }

            List<Guid> agentIds = unmapped.Select(x => x.IdAgent).Distinct().ToList();
            // Agents whose inventory yields no public IPv4 are left out here, so their profiles
            // stay unmapped until a later run.
            Dictionary<Guid, string> egressByAgent = (await db.AtlasAgentNetworkInventories.AsNoTracking()
                .Where(x => agentIds.Contains(x.IdAgent))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false))
                .Select(x => new { x.IdAgent, PublicIpv4 = AtlasMeshPathTraceTaskService.ResolvePublicIpv4(x) })
                .Where(x => x.PublicIpv4 != null)
                .ToDictionary(x => x.IdAgent, x => x.PublicIpv4!);

            List<IGrouping<string, AtlasAgentMeshProfileEntity>> egressGroups = unmapped
                .Where(x => egressByAgent.ContainsKey(x.IdAgent))
                .GroupBy(x => egressByAgent[x.IdAgent])
                .ToList();
            if (egressGroups.Count == 0)
            {
                return;
            }

            List<AtlasAgentMeshProfileEntity> enqueueCandidates = [];
            foreach (IGrouping<string, AtlasAgentMeshProfileEntity> group in egressGroups)
            {
                string publicEgressIpv4 = group.Key;
                // This lookup only sees profiles already mapped in the database, so a POP created
                // earlier in this loop is not found. Group keys are distinct, so no second group
                // needs it.
                Guid? matchedPopId = await FindPopForEgressAsync(db, publicEgressIpv4, cancellationToken).ConfigureAwait(false);
                if (matchedPopId == null)
                {
                    // The new POP starts as Candidate and Pending until triangulation refines it;
                    // its name embeds the egress address.
                    var pop = new AtlasPopEntity
                    {
                        Id = Guid.NewGuid(),
                        Name = BuildCandidatePopName(publicEgressIpv4),
                        PopConfidenceKind = AtlasPopConfidenceKind.Candidate,
                        GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.Pending,
                        CreatedAtUtc = DateTime.UtcNow
                    };
                    db.AtlasPops.Add(pop);
                    matchedPopId = pop.Id;
                }

                foreach (AtlasAgentMeshProfileEntity profile in group)
                {
                    profile.IdAtlasPop = matchedPopId.Value;
                    enqueueCandidates.Add(profile);
                }
            }

            // Everything is saved in one call, so if saving fails no triangulation task is
            // requested.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            var enqueuedPops = new HashSet<Guid>();
            foreach (AtlasAgentMeshProfileEntity profile in enqueueCandidates)
            {
                // HashSet.Add returns false for a POP already seen, so only the first profile of
                // each POP triggers a task, using that profile's agent id.
                if (profile.IdAtlasPop == null || !enqueuedPops.Add(profile.IdAtlasPop.Value))
                {
                    continue;
                }

                await TryEnqueueTriangulationTaskAsync(profile.IdAgent, cancellationToken).ConfigureAwait(false);
            }

            // This runs even when every POP was matched rather than created, but the early returns
            // above skip it.
            await triangulationTasks.EnqueueDueScheduledTriangulationTasksAsync(50, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async Task ReclassifyPopAsync(Guid popId, CancellationToken cancellationToken = default)
    {
        AlreLioDbContext db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            AtlasPopEntity? pop = await db.AtlasPops.FirstOrDefaultAsync(x => x.Id == popId, cancellationToken).ConfigureAwait(false);
            if (pop == null)
            {
                return;
            }

            // Declared coordinates make the POP Manual; without them it falls back to Candidate.
            pop.PopConfidenceKind = AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop)
                ? AtlasPopConfidenceKind.Manual
                : AtlasPopConfidenceKind.Candidate;

            // The status is reset to Pending only when there are no declared coordinates and no
            // triangulation has completed, so a triangulated POP keeps its status.
            if (!AtlasPopGeoCoordinates.HasDeclaredCoordinates(pop) && pop.GeoTriangulatedAtUtc == null)
            {
                pop.GeoTriangulationStatusKind = AtlasGeoTriangulationStatusKind.Pending;
            }

            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            await db.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// A conflict or InvalidOperationException from one agent is swallowed so the enqueue loop goes
    /// on for the remaining POPs; other exceptions propagate to the caller.
    /// </summary>
    private async Task TryEnqueueTriangulationTaskAsync(Guid agentId, CancellationToken cancellationToken)
    {
        try
        {
            await triangulationTasks.EnqueueTriangulationTaskAsync(agentId, "system", "operator", null, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (AtlasGeoTriangulationTaskConflictException)
        {
            // Task already queued or running.
        }
        catch (InvalidOperationException)
        {
        }
    }

    public void ClassifyPendingAgents(CancellationToken cancellationToken = default)
    {
        // A blocking wrapper over the async classification for synchronous callers.
        SyncOverAsync.Run(() => ClassifyPendingAgentsAsync(cancellationToken));
    }

    internal static string BuildCandidatePopName(string publicEgressIpv4)
    {
        return $"Auto POP ({publicEgressIpv4.Trim()})";
    }

    private static async Task<Guid?> FindPopForEgressAsync(AlreLioDbContext db, string publicEgressIpv4, CancellationToken cancellationToken)
    {
        // All inventories of mapped agents are loaded into memory because ResolvePublicIpv4 is
        // applied client-side, not in SQL.
        var inventories = await (
                from inventory in db.AtlasAgentNetworkInventories.AsNoTracking()
                join profile in db.AtlasAgentMeshProfiles.AsNoTracking() on inventory.IdAgent equals profile.IdAgent
                where profile.IdAtlasPop != null
                select new { inventory, profile.IdAtlasPop })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        Guid popId = inventories
            .Where(x => AtlasMeshPathTraceTaskService.ResolvePublicIpv4(x.inventory) == publicEgressIpv4)
            .Select(x => x.IdAtlasPop!.Value)
            .FirstOrDefault();

        // FirstOrDefault on Guid yields Guid.Empty when nothing matches, which is turned into null
        // to signal that a new POP is needed.
        return popId == Guid.Empty ? null : popId;
    }
}
