/*
 * Validates or narrows a hop's proposed location using the agent traceroutes that pass through
 * that hop. ListAgentTracesAsync fetches at most the latest outbound trace from source to target
 * and the latest return trace from target to source, both at most seven days old. It keeps only
 * the traces that contain the hop IP. Stored geolocations for every hop IP in those traces are
 * loaded in one query. They are mapped into context hop lists, which the path validator (accept or
 * reject) or ConstrainEstimate (narrowing) read at the hop's index. Without traces, the estimate
 * is accepted, or returned unchanged.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Chargement des hops de géoloc par IP pour valider une estimation hybride dans le contexte des traceroutes agent.
/// </summary>
public static class AtlasHopGeoPathContextHelper
{
    /// <summary>
    /// Every trace that contains the hop must accept the estimate, and the first rejection returns
    /// false. Traces that lack the hop are skipped, so an empty list, or one where no trace
    /// contains the hop, yields true. A blank hop IP yields false.
    /// </summary>
    public static async Task<bool> AcceptsEstimateForHopInTracesAsync(
        AlreLioDbContext db,
        IReadOnlyList<AtlasPathTraceResponse> traces,
        string hopIp,
        double latitude,
        double longitude,
        string? countryCode,
        double maxContextJumpKm,
        double rttPhysicsSlackFactor = 4.0,
        bool rttPhysicsEnabled = true,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(hopIp))
        {
            return false;
        }

        // One lookup covering the hop IPs of all traces is built before the loop, so each trace
        // does not need its own query.
        Dictionary<string, AtlasTracerouteHopGeoEntity> geoByIp =
            await LoadHopGeoByIpAsync(db, CollectHopIps(traces), cancellationToken)
                .ConfigureAwait(false);

        foreach (AtlasPathTraceResponse trace in traces)
        {
            // Only the first occurrence of the IP in a trace is used as the hop's position.
            int index = FindHopIndex(trace.Hops, hopIp);
            if (index < 0)
            {
                continue;
            }

            List<AtlasHopGeoPathContextHop> hops = BuildContext(trace.Hops, geoByIp);
            if (!AtlasHopGeoPathContextValidator.AcceptsProposedEstimate(
                    hops,
                    index,
                    latitude,
                    longitude,
                    countryCode,
                    maxContextJumpKm,
                    rttPhysicsSlackFactor,
                    rttPhysicsEnabled))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Valide l'estimation contre les traceroutes agent source→cible pour <paramref name="hopIp"/> ;
    /// sans trace agent, accepte sans contrainte contextuelle.
    /// </summary>
    public static async Task<bool> AcceptsEstimateFromAgentTracesAsync(
        AlreLioDbContext db,
        IAtlasTracerouteStoreService tracerouteStore,
        string hopIp,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        double latitude,
        double longitude,
        string? countryCode,
        double maxContextJumpKm,
        double rttPhysicsSlackFactor = 4.0,
        bool rttPhysicsEnabled = true,
        CancellationToken cancellationToken = default)
    {
        List<AtlasPathTraceResponse> traces = await ListAgentTracesAsync(
                tracerouteStore,
                sourceAgentId,
                targetAgentId,
                hopIp,
                cancellationToken)
            .ConfigureAwait(false);
        // With no agent trace there is no path context to contradict the estimate, so it is
        // accepted.
        if (traces.Count == 0)
        {
            return true;
        }

        return await AcceptsEstimateForHopInTracesAsync(
                db,
                traces,
                hopIp,
                latitude,
                longitude,
                countryCode,
                maxContextJumpKm,
                rttPhysicsSlackFactor,
                rttPhysicsEnabled,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Rétrécit la région RTT avec les traceroutes agent source→cible (hops amont/aval géolocalisés).
    /// </summary>
    public static async Task<(double Latitude, double Longitude, double RadiusKm)?> ConstrainEstimateFromAgentTracesAsync(
        AlreLioDbContext db,
        IAtlasTracerouteStoreService tracerouteStore,
        string hopIp,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        double latitude,
        double longitude,
        double radiusKm,
        double rttPhysicsSlackFactor,
        bool rttPhysicsEnabled,
        CancellationToken cancellationToken = default)
    {
        // With physics disabled, the input comes back unchanged and no traceroutes or geolocations
        // are loaded.
        if (!rttPhysicsEnabled)
        {
            return (latitude, longitude, radiusKm);
        }

        List<AtlasPathTraceResponse> traces = await ListAgentTracesAsync(
                tracerouteStore,
                sourceAgentId,
                targetAgentId,
                hopIp,
                cancellationToken)
            .ConfigureAwait(false);
        if (traces.Count == 0)
        {
            return (latitude, longitude, radiusKm);
        }

        Dictionary<string, AtlasTracerouteHopGeoEntity> geoByIp =
            await LoadHopGeoByIpAsync(db, CollectHopIps(traces), cancellationToken)
                .ConfigureAwait(false);

        (double Latitude, double Longitude, double RadiusKm)? constrained = null;
        // Constraints chain: each trace starts from the previous step's result. For example, if
        // the outbound trace narrows a 500 km radius to 200 km, the return trace then narrows from
        // 200 km.
        foreach (AtlasPathTraceResponse trace in traces)
        {
            int index = FindHopIndex(trace.Hops, hopIp);
            if (index < 0)
            {
                continue;
            }

            (double Latitude, double Longitude, double RadiusKm)? step =
                AtlasHopGeoRttPhysics.ConstrainEstimate(
                    BuildContext(trace.Hops, geoByIp),
                    index,
                    latitude,
                    longitude,
                    radiusKm,
                    rttPhysicsSlackFactor);
            // A null step means this trace gave no constraint; the current estimate carries over
            // to the next trace.
            if (step is { } s)
            {
                constrained = s;
                latitude = s.Latitude;
                longitude = s.Longitude;
                radiusKm = s.RadiusKm;
            }
        }

        // When no trace produced a step, the original inputs are returned; otherwise the values
        // from the last successful step are returned.
        return constrained ?? (latitude, longitude, radiusKm);
    }

    internal static async Task<List<AtlasPathTraceResponse>> ListAgentTracesAsync(
        IAtlasTracerouteStoreService tracerouteStore,
        Guid? sourceAgentId,
        Guid? targetAgentId,
        string hopIp,
        CancellationToken cancellationToken)
    {
        // Without a non-empty source agent, no direction can be queried, so the result is empty.
        if (sourceAgentId is not { } sourceId || sourceAgentId == Guid.Empty)
        {
            return [];
        }

        List<AtlasPathTraceResponse> traces = [];
        // Traces older than seven days are ignored by both lookups.
        TimeSpan maxAge = TimeSpan.FromDays(7);

        // A missing or empty target agent also yields an empty list, because both lookups need the
        // pair.
        if (targetAgentId is { } targetId && targetId != Guid.Empty)
        {
            AtlasPathTraceResponse? forward = await tracerouteStore.FindLatestTraceAsync(
                    sourceId,
                    targetId,
                    AtlasPathDirectionKind.Outbound,
                    maxAge,
                    cancellationToken)
                .ConfigureAwait(false);
            if (forward != null && FindHopIndex(forward.Hops, hopIp) >= 0)
            {
                traces.Add(forward);
            }

            // The reverse path is queried with the agents swapped and the Return direction, so it
            // describes traffic from target back to source.
            AtlasPathTraceResponse? reverse = await tracerouteStore.FindLatestTraceAsync(
                    targetId,
                    sourceId,
                    AtlasPathDirectionKind.Return,
                    maxAge,
                    cancellationToken)
                .ConfigureAwait(false);
            if (reverse != null && FindHopIndex(reverse.Hops, hopIp) >= 0)
            {
                traces.Add(reverse);
            }
        }

        return traces;
    }

    /// <summary>
    /// Exact ordinal match on the IP string; returns the first matching index, or -1 when the hop
    /// is absent.
    /// </summary>
    private static int FindHopIndex(IReadOnlyList<AtlasPathHopResponse> hops, string hopIp)
    {
        for (int i = 0; i < hops.Count; i++)
        {
            if (hopIp.Equals(hops[i].HopIp, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    private static HashSet<string> CollectHopIps(IReadOnlyList<AtlasPathTraceResponse> traces)
    {
        HashSet<string> ips = new(StringComparer.Ordinal);
        foreach (AtlasPathTraceResponse trace in traces)
        {
            foreach (AtlasPathHopResponse hop in trace.Hops)
            {
                // Blank entries and "*" are skipped, so they never go into the geolocation query.
                if (!string.IsNullOrWhiteSpace(hop.HopIp) && hop.HopIp != "*")
                {
                    ips.Add(hop.HopIp);
                }
            }
        }

        return ips;
    }

    private static async Task<Dictionary<string, AtlasTracerouteHopGeoEntity>> LoadHopGeoByIpAsync(
        AlreLioDbContext db,
        IEnumerable<string> hopIps,
        CancellationToken cancellationToken)
    {
        List<string> ipList = hopIps.Distinct(StringComparer.Ordinal).ToList();
        if (ipList.Count == 0)
        {
            return new Dictionary<string, AtlasTracerouteHopGeoEntity>(StringComparer.Ordinal);
        }

        List<AtlasTracerouteHopGeoEntity> rows = await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => ipList.Contains(x.HopIp))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Assumes at most one geolocation row per hop IP; a duplicate HopIp makes ToDictionary
        // throw.
        return rows.ToDictionary(x => x.HopIp, StringComparer.Ordinal);
    }

    private static List<AtlasHopGeoPathContextHop> BuildContext(
        IReadOnlyList<AtlasPathHopResponse> hops,
        IReadOnlyDictionary<string, AtlasTracerouteHopGeoEntity> geoByIp)
    {
        List<AtlasHopGeoPathContextHop> results = new(hops.Count);
        foreach (AtlasPathHopResponse hop in hops)
        {
            // A hop without stored geolocation is still added, with null coordinates, so the list
            // keeps one entry per trace hop. That keeps the index from FindHopIndex pointing at
            // the same hop.
            geoByIp.TryGetValue(hop.HopIp, out AtlasTracerouteHopGeoEntity? geo);
            results.Add(new AtlasHopGeoPathContextHop(
                hop.HopIp,
                geo?.Latitude,
                geo?.Longitude,
                geo?.CountryCode,
                hop.RttMs));
        }

        return results;
    }
}
