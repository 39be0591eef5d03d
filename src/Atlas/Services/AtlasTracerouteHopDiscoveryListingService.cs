/*
 * Builds the discovery list of traceroute hops: loads the IPv4 set of targets already promoted
 * from traceroute discovery, fetches recent non-pending hop geo rows, keeps those that are
 * listable, and maps each to a response flagged with whether its IP was promoted. Both queries run
 * untracked on one short-lived context.
 */
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Lists recent traceroute hop candidates from the carrier/parse pipeline,
/// flagging hops already promoted to geo reference targets.
/// </summary>
public sealed class AtlasTracerouteHopDiscoveryListingService : IAtlasTracerouteHopDiscoveryListingService
{
    /// <summary>
    /// Caps the returned list; the query over-fetches three times this to leave room for rows
    /// dropped by the in-memory filter.
    /// </summary>
    private const int MaxRows = 500;
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;

    public AtlasTracerouteHopDiscoveryListingService(
        IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        this.dbFactory = dbFactory;
    }

    public async Task<IReadOnlyList<AtlasTracerouteHopDiscoveryResponse>> ListAsync(
        CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Ordinal set, so promotion is decided by exact text match of HopIp against Ipv4.
        var promotedIps = await db.AtlasGeoReferenceTargets.AsNoTracking()
            .Where(x => x.Ipv4 != null && x.SourceKind == AtlasGeoReferenceSourceKind.TracerouteDiscovered)
            .Select(x => x.Ipv4!)
            .ToHashSetAsync(StringComparer.Ordinal, cancellationToken)
            .ConfigureAwait(false);

        // Newest first, up to 1500 rows; Pending rows are excluded here, so they never reach the
        // filter below.
        var rows = await db.AtlasTracerouteHopGeos.AsNoTracking()
            .Where(x => x.RefinementStatusKind != AtlasHopRefinementStatusKind.Pending)
            .OrderByDescending(x => x.UpdatedAtUtc)
            .Take(MaxRows * 3)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Filtering runs after the database limit, so if fewer than 500 of the 1500 fetched rows
        // qualify, the list comes back short even when older qualifying rows exist.
        return rows
            .Where(IsListableDiscovery)
            .Take(MaxRows)
            .Select(row => Map(row, promotedIps))
            .ToList();
    }

    private static bool IsListableDiscovery(AtlasTracerouteHopGeoEntity row)
    {
        if (row.Latitude is not null && row.Longitude is not null)
        {
            return true;
        }

        // Rows missing either coordinate are listed only when refinement is NotNeeded; any other
        // status with a null latitude or longitude is dropped.
        return row.RefinementStatusKind == AtlasHopRefinementStatusKind.NotNeeded;
    }

    private static bool HasHostnameParseHint(AtlasTracerouteHopGeoEntity row)
    {
        return row.RefinementStatusKind == AtlasHopRefinementStatusKind.Pending
            && AtlasCarrierHostnameLocationParser.DescribeLocationParseSource(row.Hostname) is not null;
    }

    private static AtlasTracerouteHopDiscoveryResponse Map(
        AtlasTracerouteHopGeoEntity row,
        HashSet<string> promotedIps)
    {
        return new AtlasTracerouteHopDiscoveryResponse
        {
            Id = row.Id,
            HopIp = row.HopIp,
            Hostname = row.Hostname,
            LocationParseHint = AtlasCarrierHostnameLocationParser.DescribeLocationParseSource(row.Hostname),
            City = row.City,
            CountryCode = row.CountryCode,
            Latitude = row.Latitude,
            Longitude = row.Longitude,
            Asn = row.Asn,
            CarrierKind = row.CarrierKind,
            RefinementStatusKind = row.RefinementStatusKind,
            GeoRadiusKm = row.GeoRadiusKm,
            SampleCount = row.SampleCount,
            IsPromotedLandmark = promotedIps.Contains(row.HopIp),
            ResolvedAtUtc = row.ResolvedAtUtc,
            UpdatedAtUtc = row.UpdatedAtUtc,
        };
    }
}
