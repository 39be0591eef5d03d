/*
 * Turns geolocated traceroute hops into landmarks in two passes. DiscoverFromRecentHopsAsync takes
 * up to 100 hop addresses seen in the last seven days and resolves each through the hop
 * geolocation service. It upserts a landmark only for public, refined, tier-1 carrier hops that
 * have a hostname and a radius of at most 100 km. PromoteRefinedHopsAsync then reads stored
 * refined hops that no landmark yet holds and upserts up to 20 of them. Progress is reported
 * before and after each pass when a progress sink is given, and the final counters go into the
 * completed payload, or "{}" without one.
 */
using System.Text.Json;
using AlreLio.Data;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Discovers provisional landmarks from recent trace hops and promotes refined hop positions.
/// </summary>
public sealed class AtlasGeoReferenceDiscoveryService : IAtlasGeoReferenceDiscoveryService
{
    /// <summary>
    /// Caps how many recent hop addresses are requested from the traceroute store per run.
    /// </summary>
    private const int RecentHopBatchSize = 100;
    /// <summary>
    /// Caps how many stored refined hops one run promotes.
    /// </summary>
    private const int PromoteBatchSize = 20;

    /// <summary>
    /// Used only by the promotion pass, which creates and disposes its own context.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasTracerouteStoreService _tracerouteStore;
    private readonly IAtlasTracerouteHopGeolocationService _hopGeolocation;
    private readonly IAtlasGeoReferenceMutationService _mutation;

    public AtlasGeoReferenceDiscoveryService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasTracerouteStoreService tracerouteStore,
        IAtlasTracerouteHopGeolocationService hopGeolocation,
        IAtlasGeoReferenceMutationService mutation)
    {
        _dbFactory = dbFactory;
        _tracerouteStore = tracerouteStore;
        _hopGeolocation = hopGeolocation;
        _mutation = mutation;
    }

    /// <summary>
    /// Returns the completed-payload string built by progress, or "{}" when no progress is given,
    /// so callers without progress get no counters.
    /// </summary>
    public async Task<string> DiscoverFromRecentHopsAsync(
        ITaskCycleProgress? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The seven-day window and batch size bound the work; which addresses come back when more
        // qualify is up to the store.
        var hopIps = await _tracerouteStore.ListRecentHopIpsAsync(TimeSpan.FromDays(7), RecentHopBatchSize, cancellationToken)
            .ConfigureAwait(false);
        var processed = 0;
        var upserted = 0;

        // A null total is passed for an empty list rather than zero.
        await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
            progress,
            phaseKind: "geo_reference_discover_hops",
            phaseLabel: "Geo reference discovery: recent hops",
            processedCount: 0,
            totalCount: hopIps.Count == 0 ? null : hopIps.Count,
            cancellationToken: cancellationToken,
            unit: "hops").ConfigureAwait(false);

        foreach (var hopIp in hopIps)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // processed counts every listed address, including private or non-routable ones
            // skipped just below.
            processed++;
            if (!AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4(hopIp))
                continue;
            // Hops whose refinement has not finished fail the Complete check below and are skipped
            // this run.
            var hop = await _hopGeolocation.ResolveOrEnqueueAsync(hopIp, cancellationToken).ConfigureAwait(false);
            // Any one condition rejects the hop: for example, a GeoRadiusKm of 150 is skipped, 80
            // passes, and a missing radius passes the radius check.
            if (hop.RefinementStatusKind != AtlasHopRefinementStatusKind.Complete
                || hop.Latitude is null
                || hop.Longitude is null
                || hop.Asn is null or <= 0
                || !AtlasTier1CarrierRegistry.IsTier1Asn(hop.Asn)
                || (hop.GeoRadiusKm is { } rc && rc > 100d)
                || string.IsNullOrWhiteSpace(hop.Hostname))
                continue;
            // The landmark is stored with status NotNeeded and, when the hop has no radius, a
            // default of 50 km.
            var parsed = new ParsedCarrierLocation(
                hop.City,
                hop.CountryCode,
                hop.Latitude.Value,
                hop.Longitude.Value,
                hop.CarrierKind,
                hop.Asn,
                AtlasHopRefinementStatusKind.NotNeeded,
                hop.GeoRadiusKm ?? 50d);
            // upserted counts calls made, not whether each call created a new row.
            await _mutation.UpsertDiscoveredLandmarkAsync(parsed, hopIp, hop.Hostname, cancellationToken).ConfigureAwait(false);
            upserted++;
        }

        await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
            progress,
            phaseKind: "geo_reference_discover_hops",
            phaseLabel: "Geo reference discovery: recent hops",
            processed,
            totalCount: hopIps.Count == 0 ? null : hopIps.Count,
            cancellationToken: cancellationToken,
            unit: "hops",
            counters: new Dictionary<string, int>
            {
                ["upserted"] = upserted
            }).ConfigureAwait(false);

        // Runs even when discovery upserted nothing; cancellation during discovery throws before
        // this point.
        var promoted = await PromoteRefinedHopsAsync(progress, cancellationToken).ConfigureAwait(false);

        var produced = new Dictionary<string, int>
        {
            ["recent_hops_processed"] = processed,
            ["landmarks_upserted"] = upserted,
            ["refined_hops_promoted"] = promoted
        };
        // The phase kind names the promote phase, the last one reported.
        return progress?.BuildCompletedPayload(
                   phaseKind: "geo_reference_discover_promote",
                   phaseLabel: "Geo reference discovery complete",
                   outcomeCounters: produced,
                   unitLabel: "hops")
               ?? "{}";
    }

    private async Task<int> PromoteRefinedHopsAsync(
        ITaskCycleProgress? progress,
        CancellationToken cancellationToken)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);

        // The radius bound matches the discovery filter, but the ASN and tier-1 checks are not
        // applied here, so any precisely resolved hop is promoted. Hops without a hostname, or
        // whose address or hostname a landmark already holds (the upsert's key), are left out,
        // so each run takes up to 20 hops not promoted before, in no particular order.
        var refined = await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => x.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete
                        && x.GeoRadiusKm != null && x.GeoRadiusKm <= 100
                        && x.Hostname != null && !db.AtlasGeoReferenceTargets.Any(t => t.Ipv4 == x.HopIp || t.Hostname == x.Hostname))
            .Take(PromoteBatchSize)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
            progress,
            phaseKind: "geo_reference_discover_promote",
            phaseLabel: "Geo reference discovery: promote refined hops",
            processedCount: 0,
            totalCount: refined.Count == 0 ? null : refined.Count,
            cancellationToken: cancellationToken,
            unit: "hops").ConfigureAwait(false);

        // promoted counts upserts; batchProcessed counts every fetched row, including those
        // skipped for missing coordinates.
        var promoted = 0;
        var batchProcessed = 0;
        foreach (var hop in refined)
        {
            cancellationToken.ThrowIfCancellationRequested();
            batchProcessed++;
            // The query guarantees a non-null hostname but not coordinates or a non-blank
            // hostname, so those are checked here.
            if (hop.Latitude is null || hop.Longitude is null || string.IsNullOrWhiteSpace(hop.Hostname))
                continue;
            var parsed = new ParsedCarrierLocation(
                hop.City,
                hop.CountryCode,
                hop.Latitude.Value,
                hop.Longitude.Value,
                hop.CarrierKind,
                hop.Asn,
                AtlasHopRefinementStatusKind.NotNeeded,
                hop.GeoRadiusKm ?? 50d);
            // Hops a live landmark holds, including those discovery upserted in this run, are
            // left out above; a soft-deleted landmark on the same key is revived by the upsert.
            await _mutation.UpsertDiscoveredLandmarkAsync(parsed, hop.HopIp, hop.Hostname, cancellationToken).ConfigureAwait(false);
            promoted++;
        }

        await AtlasTaskProgressReporting.ReportPhaseIfPresentAsync(
            progress,
            phaseKind: "geo_reference_discover_promote",
            phaseLabel: "Geo reference discovery: promote refined hops",
            processedCount: batchProcessed,
            totalCount: refined.Count == 0 ? null : refined.Count,
            cancellationToken: cancellationToken,
            unit: "hops",
            counters: new Dictionary<string, int>
            {
                ["promoted"] = promoted
            }).ConfigureAwait(false);

        return promoted;
    }

    /// <summary>
    /// Blocking wrapper that runs the async discovery with no progress sink, so its result string
    /// is discarded.
    /// </summary>
    public void DiscoverFromRecentHops(CancellationToken cancellationToken = default) =>
        AlreLio.Shared.Hosting.SyncOverAsync.Run(() => DiscoverFromRecentHopsAsync(cancellationToken: cancellationToken));
}
