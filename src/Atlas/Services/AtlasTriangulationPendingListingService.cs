/*
 * Lists PoPs awaiting geo-triangulation and traceroute hop IPs awaiting refinement as one
 * response, newest first. Both queries run untracked on a short-lived context and load every
 * pending row. The two lists are then merged, sorted and capped in memory, while the reported
 * total counts every pending item, not only those returned.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasTriangulationPendingListingService : IAtlasTriangulationPendingListingService
{
    private const int ListLimit = 500;

    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public AtlasTriangulationPendingListingService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<AtlasTriangulationPendingListResponse> ListAsync(
        CancellationToken cancellationToken = default)
    {
        // Each call creates and disposes its own context, so concurrent calls share no change
        // tracker.
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);

        // A PoP that has never been triangulated falls back to its creation time for ordering.
        var pops = await db.AtlasPops
            .AsNoTracking()
            .Where(x => x.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.Pending)
            .Select(x => new AtlasTriangulationPendingItemResponse
            {
                TargetKind = "pop",
                Label = x.Name,
                IdAtlasPop = x.Id,
                GeoTriangulationStatusKind = x.GeoTriangulationStatusKind,
                UpdatedAtUtc = x.GeoTriangulatedAtUtc ?? x.CreatedAtUtc
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var hops = await db.AtlasTracerouteHopGeos
            .AsNoTracking()
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending)
            .Select(x => new AtlasTriangulationPendingItemResponse
            {
                TargetKind = "hop_ip",
                Label = x.HopIp,
                HopIp = x.HopIp,
                HopRefinementStatusKind = x.RefinementStatusKind,
                UpdatedAtUtc = x.UpdatedAtUtc
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // This is counted before the cap, so with 400 pending PoPs and 300 pending hops TotalCount
        // is 700 while Items holds the 500 most recently updated.
        var combined = pops.Count + hops.Count;
        var items = pops
            .Concat(hops)
            .OrderByDescending(x => x.UpdatedAtUtc)
            .Take(ListLimit)
            .ToList();

        return new AtlasTriangulationPendingListResponse
        {
            TotalCount = combined,
            Items = items
        };
    }
}
