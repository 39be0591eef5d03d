/*
 * Builds a snapshot of Atlas operational metrics for a status response. Each call opens its own
 * database context and runs a series of count queries over mesh profiles, landmarks, points of
 * presence and traceroute hop geolocations. It also asks two injected services for the
 * covered-country count and the recent-probe count. The results, plus one status activity entry,
 * are copied into an AtlasOperationsResponse. Every query is awaited before the next starts, so
 * they run one after another on the same context.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;

using AlreLio.Shared.Persistence.Atlas;

using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasOperationsService : IAtlasOperationsService
{
    IDbContextFactory<AlreLioDbContext> _dbFactory;
    IAtlasProbeResultIngestionService _probeIngestion;
    IAtlasGeoCountryCoverageService _countryCoverage;

    public AtlasOperationsService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasProbeResultIngestionService probeIngestion,
        IAtlasGeoCountryCoverageService countryCoverage)
    {
        _dbFactory = dbFactory;
        _probeIngestion = probeIngestion;
        _countryCoverage = countryCoverage;
    }

    public async Task<AtlasOperationsResponse> GetOperationsAsync(
        CancellationToken cancellationToken = default)
    {
        // The context comes from the factory per call and is disposed when the method returns, so
        // the service keeps no database state between calls.
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var meshEnabledAgents = await db.AtlasAgentMeshProfiles
            .CountAsync(cancellationToken)
            .ConfigureAwait(false);

        var activeLandmarks = await db.AtlasGeoReferenceTargets
            .CountAsync(x => x.IsActive, cancellationToken)
            .ConfigureAwait(false);

        var countriesCovered = await _countryCoverage
            .CountCoveredCountriesAsync(cancellationToken)
            .ConfigureAwait(false);

        // Pending is the sum of two separate queries: points of presence awaiting triangulation
        // plus hop geolocations awaiting refinement. For example, 3 pending points and 5 pending
        // hops give 8.
        var triangulationPending = await db.AtlasPops
            .CountAsync(
                x => x.GeoTriangulationStatusKind == AtlasGeoTriangulationStatusKind.Pending,
                cancellationToken)
            .ConfigureAwait(false)
            + await db.AtlasTracerouteHopGeos
                .CountAsync(
                    x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending,
                    cancellationToken)
                .ConfigureAwait(false);

        var triangulationInProgress = await db.AtlasPops
                                          .CountAsync(
                                              x => x.GeoTriangulationStatusKind
                                                  == AtlasGeoTriangulationStatusKind.InProgress,
            cancellationToken)
            .ConfigureAwait(false)
            + await db.AtlasTracerouteHopGeos
                .CountAsync(
                    x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress,
                    cancellationToken)
                .ConfigureAwait(false);

        // This is not awaited, so it stays a query and is composed into the next query as a
        // subquery instead of loading agent ids into memory.
        var censusedAgentIds = db.AtlasAgentNetworkInventories
            .AsNoTracking()
            .Select(x => x.IdAgent)
            .Distinct();

        // This is a left join. Each mesh profile of an agent that has a network inventory yields
        // the status of each point of presence matching its IdAtlasPop, or a single null when none
        // matches. Profiles without a point therefore still count toward the total.
        var censusedMeshGeoStatuses = await db.AtlasAgentMeshProfiles
            .AsNoTracking()
            .Where(profile => censusedAgentIds.Contains(profile.IdAgent))
            .GroupJoin(
                db.AtlasPops.AsNoTracking(),
                profile => profile.IdAtlasPop,
                pop => pop.Id,
                (profile, pops) => new { profile, pops })
            .SelectMany(
                x => x.pops.DefaultIfEmpty(),
                (_, pop) => pop == null
                    ? (AtlasGeoTriangulationStatusKind?)null
                    : pop.GeoTriangulationStatusKind)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var censusedMeshAgentsTotal = censusedMeshGeoStatuses.Count;
        // Counted in memory over the loaded list. Incomplete is later derived as total minus
        // complete, so nulls and every non-Complete status land there. For example, 10 entries
        // with 6 Complete give 4 incomplete.
        var censusedMeshAgentsGeoComplete = censusedMeshGeoStatuses.Count(x =>
            x == AtlasGeoTriangulationStatusKind.Complete);

        var censusedHopIpsTotal = await db.AtlasTracerouteHopGeos
            .CountAsync(
                x => x.RefinementStatusKind
                    != AtlasHopRefinementStatusKind.NotNeeded,
                cancellationToken)
            .ConfigureAwait(false);

        // A Complete hop also needs both coordinates here, so a Complete row missing either
        // coordinate counts in the total but not as complete.
        var censusedHopIpsGeoComplete = await db.AtlasTracerouteHopGeos
            .CountAsync(
                x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete
                    && x.Latitude != null
                    && x.Longitude != null
                    && x.RefinementStatusKind
                        != AtlasHopRefinementStatusKind.NotNeeded,
                cancellationToken)
            .ConfigureAwait(false);

        var probesLast5Minutes = await _probeIngestion
            .CountRecentAsync(TimeSpan.FromMinutes(5), true, cancellationToken)
            .ConfigureAwait(false);

        var activity = new List<AtlasActivityItem>
        {
            new()
            {
                // The timestamp marks when this response was built, not any stored event.
                TimestampUtc = DateTime.UtcNow,
                Kind = "status",
                Message = $"{meshEnabledAgents} agent(s) with mesh profile"
            }
        };

        return new AtlasOperationsResponse
        {
            MeshEnabledAgents = meshEnabledAgents,
            ProbesLast5Minutes = probesLast5Minutes,
            ActiveLandmarks = activeLandmarks,
            CountriesCovered = countriesCovered,
            TriangulationPending = triangulationPending,
            TriangulationInProgress = triangulationInProgress,
            CensusedMeshAgentsTotal = censusedMeshAgentsTotal,
            CensusedMeshAgentsGeoComplete = censusedMeshAgentsGeoComplete,
            CensusedMeshAgentsGeoIncomplete = censusedMeshAgentsTotal
                - censusedMeshAgentsGeoComplete,
            CensusedHopIpsTotal = censusedHopIpsTotal,
            CensusedHopIpsGeoComplete = censusedHopIpsGeoComplete,
            Activity = activity
        };
    }
}
