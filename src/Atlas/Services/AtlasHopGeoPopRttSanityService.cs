/*
 * After a traceroute, clears stored hop geo estimates that fall outside a POP-anchored RTT band
 * and marks them Pending. It only proceeds when both config flags are on, hops exist, the endpoint
 * RTT is positive, and at least one agent's POP anchor resolves. Each public IPv4 hop with a
 * positive RTT, other than either agent's egress address, is mapped to a measurement hop IP
 * through the device cluster service. The matching geo row's write target is then tested, and
 * cleared and logged on violation. Changes are saved once at the end, and only if something was
 * cleared.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed class AtlasHopGeoPopRttSanityService : IAtlasHopGeoPopRttSanityService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasHopDeviceClusterService _hopDeviceCluster;
    private readonly AtlasConfig _atlasConfig;
    private readonly ILogger<AtlasHopGeoPopRttSanityService> _logger;

    public AtlasHopGeoPopRttSanityService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasHopDeviceClusterService hopDeviceCluster,
        AtlasConfig atlasConfig,
        ILogger<AtlasHopGeoPopRttSanityService> logger)
    {
        _dbFactory = dbFactory;
        _hopDeviceCluster = hopDeviceCluster;
        _atlasConfig = atlasConfig;
        _logger = logger;
    }

    public async Task SanitizeHopsAfterTracerouteAsync(
        Guid sourceAgentId,
        Guid? targetAgentId,
        IReadOnlyList<AtlasTracerouteHopItem> hops,
        CancellationToken cancellationToken = default)
    {
        // Both the POP RTT sanity flag and the RTT physics flag must be enabled for any work to
        // happen.
        if (!_atlasConfig.RipeHopGeoPopRttSanityEnabled)
            return;

        if (!_atlasConfig.RipeHopGeoRttPhysicsEnabled || hops.Count == 0)
            return;

        // The endpoint RTT is computed once over the whole hop list. The `is not > 0` pattern also
        // stops on null.
        var pathEndpointRttMs = AtlasHopGeoPopRttPathAnchors.ResolvePathEndpointRttMs(hops);
        if (pathEndpointRttMs is not > 0)
            return;

        // One context serves the whole run. Geo rows are read with tracking, so the edits made
        // below are persisted by the single save at the end.
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        var sourcePop = await AtlasHopGeoPopRttPathAnchors.ResolvePopAnchorAsync(
            db, sourceAgentId, cancellationToken).ConfigureAwait(false);

        AtlasHopGeoPopRttValidator.PopRttAnchor? destinationPop = null;
        if (targetAgentId is { } targetId)
        {
            destinationPop = await AtlasHopGeoPopRttPathAnchors.ResolvePopAnchorAsync(
                db, targetId, cancellationToken).ConfigureAwait(false);
        }

        if (sourcePop is null && destinationPop is null)
            return;

        var sourceEgressIpv4 = await ResolveAgentPublicEgressIpv4Async(db, sourceAgentId, cancellationToken)
            .ConfigureAwait(false);
        // With no target agent, only the source egress address can exclude hops.
        var destinationEgressIpv4 = targetAgentId is { } targetEgressId
            ? await ResolveAgentPublicEgressIpv4Async(db, targetEgressId, cancellationToken).ConfigureAwait(false)
            : null;

        var utcNow = DateTime.UtcNow;
        var invalidated = false;

        foreach (var hop in hops)
        {
            if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(hop.HopIp))
                continue;
            if (hop.RttMs is not > 0)
                continue;

            // A hop equal to either agent's own egress address is skipped, because it is a path
            // endpoint rather than an intermediate hop.
            if (IsPathEndpointEgressIp(hop.HopIp, sourceEgressIpv4, destinationEgressIpv4))
                continue;

            // The geo row is keyed by the measurement hop IP returned here, which can differ from
            // the raw hop address.
            var measurementHopIp = await _hopDeviceCluster.ResolveMeasurementHopIpAsync(
                db, hop.HopIp, cancellationToken).ConfigureAwait(false);

            var hopGeo = await db.AtlasTracerouteHopGeos
                .FirstOrDefaultAsync(x => x.HopIp == measurementHopIp, cancellationToken)
                .ConfigureAwait(false);

            // Hops with no stored row, and rows that IsProtectedFromForcedReset marks as
            // protected, are left untouched.
            if (hopGeo is null || AtlasTracerouteHopGeoResetRules.IsProtectedFromForcedReset(hopGeo))
                continue;

            // The test and the clear both act on the record ResolveGeoWriteTarget returns for this
            // row. Without coordinates there, there is nothing to test.
            var write = AtlasHopDeviceGeoRules.ResolveGeoWriteTarget(hopGeo);
            if (write.Latitude is not { } lat || write.Longitude is not { } lon)
                continue;

            var violation = AtlasHopGeoPopRttValidator.TryGetPopAnchorViolation(
                lat,
                lon,
                sourcePop,
                destinationPop,
                hop.RttMs.Value,
                pathEndpointRttMs);
            if (violation is null)
                continue;

            // Clearing and setting Pending go together so the hop can be re-estimated later.
            // Setting the flag makes the final save run.
            AtlasHopDeviceGeoRules.ClearHopGeoEstimate(write, utcNow);
            write.RefinementStatusKind = AtlasHopRefinementStatusKind.Pending;
            invalidated = true;

            // The log reports the measurement hop IP, not the raw hop address, along with the band
            // figures explaining the rejection.
            var b = violation.BandViolation;
            _logger.LogInformation(
                "Atlas hop geo cleared for {HopIp}: registered coordinates ({RegisteredLatitude:F4}, {RegisteredLongitude:F4}) " +
                "fall outside the speed-of-light RTT band from path POP {AnchorKind} anchor " +
                "({AnchorLatitude:F4}, {AnchorLongitude:F4}). " +
                "Distance {DistanceKm:F1} km; max allowed {OuterBandKm:F1} km for anchor RTT {AnchorRttMs:F1} ms " +
                "(hop RTT {HopRttMs:F1} ms, path endpoint RTT {PathEndpointRttMs:F1} ms, " +
                "remaining RTT {RemainingRttMs:F1} ms). Exceeds band by {BandExcessKm:F1} km (too_far).",
                measurementHopIp,
                violation.RegisteredLatitude,
                violation.RegisteredLongitude,
                violation.AnchorKind,
                violation.AnchorLatitude,
                violation.AnchorLongitude,
                b.DistanceKm,
                b.OuterBandKm,
                violation.AnchorRttMs,
                violation.HopRttMs,
                violation.PathEndpointRttMs,
                violation.RemainingRttMs,
                b.BandExcessKm);
        }

        // All clears in this trace are committed in one save. When nothing was cleared, no save is
        // issued.
        if (invalidated)
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads the agent's most recent network inventory row by CollectedAtUtc without tracking.
    /// ResolvePublicIpv4 then picks the address from that row, which may be null when the agent has
    /// no inventory.
    /// </summary>
    private static async Task<string?> ResolveAgentPublicEgressIpv4Async(
        AlreLioDbContext db,
        Guid agentId,
        CancellationToken cancellationToken)
    {
        var row = await db.AtlasAgentNetworkInventories.AsNoTracking()
            .Where(x => x.IdAgent == agentId)
            .OrderByDescending(x => x.CollectedAtUtc)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        return AtlasMeshPathTraceTaskService.ResolvePublicIpv4(row);
    }

    /// <summary>
    /// A null or blank hop IP never matches. Otherwise the trimmed hop IP is compared
    /// case-insensitively, and a null egress address never matches.
    /// </summary>
    private static bool IsPathEndpointEgressIp(
        string hopIp,
        string? sourceEgressIpv4,
        string? destinationEgressIpv4)
    {
        if (string.IsNullOrWhiteSpace(hopIp))
            return false;

        var normalized = hopIp.Trim();
        return string.Equals(normalized, sourceEgressIpv4, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, destinationEgressIpv4, StringComparison.OrdinalIgnoreCase);
    }

}
