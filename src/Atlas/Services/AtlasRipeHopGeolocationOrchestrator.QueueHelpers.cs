/*
 * Builds the set of public IPv4 addresses that belong to the platform's agents.
 * EnqueuePendingHopMeasurementsAsync uses it to skip hops that are an agent's own address.
 */
using AlreLio.Data;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasRipeHopGeolocationOrchestrator
{
    private static async Task<HashSet<string>> ListAgentPublicIpv4Async(
        AlreLioDbContext db,
        CancellationToken cancellationToken)
    {
        var rows = await db.AtlasAgentNetworkInventories
            .AsNoTracking()
            .Select(x => new
            {
                x.PublicEgressIpv4,
                x.PrimaryPublicIpv4
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Ordinal comparison on trimmed values: stray whitespace from the inventory is ignored,
        // case and other text are not normalised, and an address recorded by several agents or in
        // both columns appears once.
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            // Each row can add up to two entries. Null, empty or whitespace-only columns are
            // ignored.
            if (!string.IsNullOrWhiteSpace(row.PublicEgressIpv4))
            {
                set.Add(row.PublicEgressIpv4.Trim());
            }

            if (!string.IsNullOrWhiteSpace(row.PrimaryPublicIpv4))
            {
                set.Add(row.PrimaryPublicIpv4.Trim());
            }
        }

        return set;
    }
}
