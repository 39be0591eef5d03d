/*
 * Reports whether an open geo-triangulation task already covers a given PoP, and collects every
 * public IPv4 seen in agent network inventories. The PoP check first asks for an open task whose
 * payload text contains the PoP id. It then falls back to reading every open payload that names an
 * agent but no PoP, resolving that agent's PoP through its mesh profile.
 */
using System.Linq.Expressions;
using AlreLio.Data;
using AlreLio.Data.Persistence.Atlas;
using AlreLio.Data.Persistence.Agents;
using AlreLio.Data.Persistence.TransactionOutbox;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Atlas.Ripe;
using AlreLio.Shared;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Agents;
using AlreLio.Shared.Persistence.TransactionOutbox;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasGeoTriangulationTaskService : IAtlasGeoTriangulationTaskService
{
    private const string AtlasGeoTriangulateTaskType = "atlas.geo.triangulate";

    public static async Task<bool> HasOpenAtlasPopGeoTaskAsync(Guid popId, AlreLioDbContext db, CancellationToken cancellationToken)
    {
        // An empty id returns false without touching the database.
        if (popId == Guid.Empty)
            return false;

        // The "D" form is the hyphenated lowercase text, matched ordinally, so a payload holding
        // the id in another format or case is not caught here.
        var popIdLiteral = popId.ToString("D");
        if (await AlreLioOpenTaskLookup
                .HasOpenTaskByPayloadJsonAsync(
                    db,
                    AtlasGeoTriangulateTaskType,
                    payloadJson => payloadJson.Contains(popIdLiteral, StringComparison.Ordinal),
                    cancellationToken)
                .ConfigureAwait(false))
            return true;

        // This fallback loads every open payload of this task type into memory.
        var openPayloads = await AlreLioOpenTaskLookup
            .OpenTasks(db.Tasks.AsNoTracking(), AtlasGeoTriangulateTaskType)
            .Select(t => t.PayloadJson)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var payloadJson in openPayloads)
        {
            // This text filter skips payloads that cannot name an agent before paying for
            // deserialization.
            if (!payloadJson.Contains("\"idAgent\"", StringComparison.OrdinalIgnoreCase) &&
                !payloadJson.Contains("\"IdAgent\"", StringComparison.Ordinal))
                continue;

            AtlasGeoTriangulateTaskPayload payload;
            try
            {
                payload = AtlasGeoTriangulateTaskPayload.Deserialize(payloadJson);
            }
            catch
            {
                // A payload that fails to deserialize is skipped rather than failing the whole
                // check.
                continue;
            }

            if (payload.IdAtlasPop != Guid.Empty)
                continue;
            // Runs one query per candidate; with no profile it yields Guid.Empty, which never
            // equals popId because empty ids returned earlier.
            var possessionPopId = await db.AtlasAgentMeshProfiles
                .AsNoTracking()
                .Where(x => x.IdAgent == payload.IdAgent && x.IdAtlasPop != null)
                .Select(x => x.IdAtlasPop!.Value)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);
            if (possessionPopId == popId)
                return true;
        }

        return false;
    }

    private static async Task<HashSet<string>> GetAllAtlasAgentObservedIpv4sAsync(AlreLioDbContext db, CancellationToken cancellationToken)
    {
        var rows = await db.AtlasAgentNetworkInventories
            .AsNoTracking()
            .Select(x => new { x.PublicEgressIpv4, x.PrimaryPublicIpv4 })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // Values are trimmed and compared ordinally, so an address found in both columns or
        // several rows counts once.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            if (!string.IsNullOrWhiteSpace(row.PublicEgressIpv4))
                set.Add(row.PublicEgressIpv4.Trim());
            if (!string.IsNullOrWhiteSpace(row.PrimaryPublicIpv4))
                set.Add(row.PrimaryPublicIpv4.Trim());
        }

        return set;
    }
}
