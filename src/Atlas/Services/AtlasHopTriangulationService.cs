/*
 * Refines hop geolocation rows from incoming traceroute probe results. Matching samples are
 * reduced to distinct hop IPs, each is resolved to its measurement IP, and the hop geo row for
 * that IP is loaded or created as in progress. Rows marked as not needing refinement are skipped.
 * For the rest, an open triangulation task or an in-progress status is only logged, and
 * stored-sample refinement is applied. All hops share one database context and are saved together
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using AlreLio.Shared.Api.Atlas;
using Microsoft.EntityFrameworkCore;
using AlreLio.Data;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.Extensions.Logging;
using AlreLio.Atlas.Ripe;

namespace AlreLio.Atlas.Services;

public sealed class AtlasHopTriangulationService : IAtlasHopTriangulationService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasTracerouteStoreService _tracerouteStore;
    private readonly IAtlasHopDeviceClusterService _hopDeviceCluster;
    private readonly IAtlasTriangulationContributorBestRttService _contributorBestRtt;
    private readonly AtlasConfig _atlasConfig;
    private readonly ILogger<AtlasHopTriangulationService> _logger;
    public AtlasHopTriangulationService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        IAtlasTriangulationContributorBestRttService contributorBestRtt,
        AtlasConfig atlasConfig,
        ILogger<AtlasHopTriangulationService> logger)
    {
        _dbFactory = dbFactory;
        _tracerouteStore = tracerouteStore;
        _hopDeviceCluster = hopDeviceCluster;
        _contributorBestRtt = contributorBestRtt;
        _atlasConfig = atlasConfig;
        _logger = logger;
    }

    /// <summary>Refines hop geo estimates affected by new traceroute samples.</summary>
    public async Task RefineFromSamplesAsync(
        Guid sourceAgentId,
        IReadOnlyList<AtlasProbeResultItem> samples,
        CancellationToken cancellationToken = default)
    {
        // Only samples the adapter accepts as hop refinement samples count; with none, the method
        // returns before any database context is opened.
        var traceroutes = samples.Where(AtlasRttTriangulationAdapters.IsHopRefinementSample).ToList();
        if (traceroutes.Count == 0)
        {
            return;
        }

        // Hop IPs come from each sample's test key, and keys that fail to parse are dropped.
        // Ordinal de-duplication means three samples for the same hop lead to a single refinement
        // pass.
        var hopIps = traceroutes
            .Select(x => AtlasRttTriangulationAdapters.TryParseHopIp(x.TestKey, out var ip) ? ip : null)
            .Where(x => x is not null)
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // One context serves every hop, so all row changes are written by the single save at the
        // end; an exception partway through means nothing from this call is saved.
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        foreach (var measurementHopIp in hopIps)
        {
            // The resolved measurement IP, not the observed hop IP, keys the row lookup, the
            // open-task check and any new row.
            var measurementIp = await _hopDeviceCluster
                .ResolveMeasurementHopIpAsync(db, measurementHopIp, cancellationToken)
                .ConfigureAwait(false);

            var hopRow = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.HopIp == measurementIp, cancellationToken)
                .ConfigureAwait(false);

            // A missing row gives null here, so only existing rows marked NotNeeded are skipped.
            if (hopRow?.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded)
            {
                continue;
            }

            // Looks for an open triangulation task whose deserialized payload targets this hop
            // with the same IPv4 string, compared ordinally.
            var hasOpenTask = await AlreLioOpenTaskLookup
                .HasOpenTaskAsync(
                    db,
                    "atlas.geo.triangulate",
                    p => p.IsHopTarget && string.Equals(p.TargetIpv4, measurementIp, StringComparison.Ordinal),
                    AtlasGeoTriangulateTaskPayload.Deserialize,
                    cancellationToken)
                .ConfigureAwait(false);

            // This flag only selects which log entry is written; refinement below runs whether or
            // not work is already in flight.
            var meshRefinementInFlight = hopRow?.RefinementStatusKind == AtlasHopRefinementStatusKind.InProgress
                || hasOpenTask;

            if (meshRefinementInFlight)
            {
                AtlasHopGeoTriangulationOperatorLog.MeshRttRefinementInProgressDebug(_logger, measurementIp);
            }
            else
            {
                AtlasHopGeoTriangulationOperatorLog.MeshRttRefinementAttempt(_logger, measurementIp);
            }

            if (hopRow is null)
            {
                // A hop seen for the first time gets a new row marked InProgress; it is only added
                // to the context and is not written until the final save.
                hopRow = new AtlasTracerouteHopGeoEntity
                {
                    Id = Guid.NewGuid(),
                    HopIp = measurementIp,
                    CreatedAtUtc = DateTime.UtcNow,
                    RefinementStatusKind = AtlasHopRefinementStatusKind.InProgress
                };
                db.AtlasTracerouteHopGeos.Add(hopRow);
            }

            if (hopRow.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded)
            {
                var hopResult = await AtlasHopGeoClickHouseTriangulationRefinement.ComputeHopEstimateFromClickHouseAsync(
                        db,
                        _contributorBestRtt,
                        [measurementIp],
                        _atlasConfig,
                        cancellationToken)
                    .ConfigureAwait(false);

                hopRow.SampleCount = hopResult.StoredSampleCount;
                hopRow.UpdatedAtUtc = DateTime.UtcNow;

            }
            else
            {
                // Stored-sample refinement is attributed to the source agent, with no target agent
                // and the current UTC time; any changes it makes to the tracked row are persisted
                // by the save below.
                await AtlasHopGeoClickHouseTriangulationRefinement.TryApplyStoredSampleRefinementAsync(
                        db,
                        _contributorBestRtt,
                        _tracerouteStore,
                        _hopDeviceCluster,
                        hopRow,
                        _atlasConfig,
                        sourceAgentId,
                        targetAgentId: null,
                        utcNow: DateTime.UtcNow,
                        cancellationToken,
                        popRttTraceContext: null,
                        logger: _logger)
                    .ConfigureAwait(false);
            }
        }

        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }
}
