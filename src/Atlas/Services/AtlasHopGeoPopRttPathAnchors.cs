/*
 * Resolves database-backed POP anchors for agents and the trace RTT figures a POP RTT check needs.
 * An agent's anchor comes from its mesh profile's POP record via AtlasPopGeoCoordinates.Effective,
 * and any missing link yields null. StoredEstimateViolatesPopAnchorsAsync resolves source and
 * destination anchors this way, then passes them to AtlasHopGeoPopRttValidator.ViolatesPopAnchors
 * with a hop RTT and path endpoint RTT. The endpoint RTT comes from ResolvePathEndpointRttMs,
 * which returns the largest positive hop RTT.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

internal static class AtlasHopGeoPopRttPathAnchors
{
    /// <summary>
    /// HopRttMs is the RTT measured to one hop, and PathEndpointRttMs is the endpoint RTT of the
    /// same trace.
    /// </summary>
    internal sealed record HopTraceRttContext(double HopRttMs, double PathEndpointRttMs);

    internal static async Task<AtlasHopGeoPopRttValidator.PopRttAnchor?> ResolvePopAnchorAsync(
        AlreLioDbContext db,
        Guid agentId,
        CancellationToken cancellationToken)
    {
        // Two no-tracking reads, profile then POP. The anchor is null when the profile is missing,
        // has no POP id, the POP row is absent, or either effective coordinate is missing.
        var profile = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .FirstOrDefaultAsync(x => x.IdAgent == agentId, cancellationToken)
            .ConfigureAwait(false);
        if (profile?.IdAtlasPop is not { } popId)
            return null;

        var pop = await db.AtlasPops.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == popId, cancellationToken)
            .ConfigureAwait(false);
        if (pop is null)
            return null;

        var coords = AtlasPopGeoCoordinates.Effective(pop);
        if (coords.Latitude is not { } lat || coords.Longitude is not { } lon)
            return null;

        return new AtlasHopGeoPopRttValidator.PopRttAnchor(lat, lon);
    }

    internal static async Task<bool> StoredEstimateViolatesPopAnchorsAsync(
        AlreLioDbContext db,
        double latitude,
        double longitude,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        HopTraceRttContext traceRtt,
        CancellationToken cancellationToken)
    {
        // A null agent id leaves that side's anchor null. If neither side resolves, the method
        // reports no violation without calling the validator.
        AtlasHopGeoPopRttValidator.PopRttAnchor? sourcePop = null;
        if (sourceAgentId is { } sid)
            sourcePop = await ResolvePopAnchorAsync(db, sid, cancellationToken).ConfigureAwait(false);

        AtlasHopGeoPopRttValidator.PopRttAnchor? destinationPop = null;
        if (targetAgentId is { } tid)
            destinationPop = await ResolvePopAnchorAsync(db, tid, cancellationToken).ConfigureAwait(false);

        if (sourcePop is null && destinationPop is null)
            return false;

        return AtlasHopGeoPopRttValidator.ViolatesPopAnchors(
            latitude,
            longitude,
            sourcePop,
            destinationPop,
            traceRtt.HopRttMs,
            traceRtt.PathEndpointRttMs);
    }

    /// <summary>
    /// Returns null when no map is supplied or the key is absent. Matching uses the dictionary's
    /// own key comparer.
    /// </summary>
    internal static HopTraceRttContext? BuildTraceRttContext(
        IReadOnlyDictionary<string, HopTraceRttContext>? traceRttByMeasurementHopIp,
        string measurementHopIp)
    {
        if (traceRttByMeasurementHopIp is null ||
            !traceRttByMeasurementHopIp.TryGetValue(measurementHopIp, out var context))
            return null;

        return context;
    }

    /// <summary>
    /// Skips null and non-positive RTTs and keeps the maximum. For example, RTTs 0, null, 12.5 and
    /// 9.0 give 12.5. Returns null for an empty list or when no RTT is positive.
    /// </summary>
    internal static double? ResolvePathEndpointRttMs(IReadOnlyList<AtlasTracerouteHopItem> hops)
    {
        double? max = null;
        foreach (var hop in hops)
        {
            if (hop.RttMs is not { } rtt || rtt <= 0)
                continue;
            if (max is null || rtt > max.Value)
                max = rtt;
        }

        return max;
    }
}
