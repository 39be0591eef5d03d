/*
 * Maps IPv4 traceroute hops to geolocation rows, through a writing resolve path and a read-only
 * cached lookup. Both drop non-public addresses and de-duplicate the rest, and both prefer a
 * matching geo reference target (landmark). The writing path returns Complete rows unchanged. It
 * fills other rows from a landmark or from ASN and PTR lookups plus hostname parsing, leaving them
 * Pending when nothing parses. It then passes rows to the device cluster service before and after
 * saving, inside one context it creates and disposes.
 */
using System.Net;
using System.Net.Sockets;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>Resolves traceroute hop geolocation from ping destinations or ASN heuristics.</summary>
public sealed class AtlasTracerouteHopGeolocationService : IAtlasTracerouteHopGeolocationService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IAtlasAsnEnrichmentService _asnEnrichment;
    private readonly IAtlasPtrResolutionService _ptrResolution;
    private readonly IAtlasHopDeviceClusterService _hopDeviceCluster;

    public AtlasTracerouteHopGeolocationService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IAtlasAsnEnrichmentService asnEnrichment,
        IAtlasPtrResolutionService ptrResolution,
        IAtlasHopDeviceClusterService hopDeviceCluster)
    {
        _dbFactory = dbFactory;
        _asnEnrichment = asnEnrichment;
        _ptrResolution = ptrResolution;
        _hopDeviceCluster = hopDeviceCluster;
    }

    public async Task<AtlasTracerouteHopGeoEntity> ResolveOrEnqueueAsync(string hopIp, CancellationToken cancellationToken = default)
    {
        // Uses the batch path with a single item; indexing throws KeyNotFoundException when
        // IsPublicRoutableIpv4 rejects the input, since no key is added for it.
        var map = await ResolveManyAsync([hopIp], cancellationToken).ConfigureAwait(false);
        return map[hopIp];
    }

    public async Task<IReadOnlyDictionary<string, AtlasTracerouteHopGeoEntity>> ResolveManyAsync(IReadOnlyList<string> hopIps, CancellationToken cancellationToken = default)
    {
        // The public check runs on the raw string before trimming, and duplicates collapse by
        // exact ordinal match, so the loop sees each address once.
        var normalized = hopIps
            .Where(IsPublicRoutableIpv4)
            .Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Loaded with tracking, so changes made to reused rows in the loop are written by
            // SaveChangesAsync without an explicit Update.
            var existing = await db.AtlasTracerouteHopGeos
                .Where(x => normalized.Contains(x.HopIp))
                .ToDictionaryAsync(x => x.HopIp, StringComparer.Ordinal, cancellationToken).ConfigureAwait(false);

            var landmarks = await db.AtlasGeoReferenceTargets.AsNoTracking()
                .Where(x => x.Ipv4 != null && normalized.Contains(x.Ipv4))
                .ToListAsync(cancellationToken).ConfigureAwait(false);

            var result = new Dictionary<string, AtlasTracerouteHopGeoEntity>(StringComparer.Ordinal);
            var now = DateTime.UtcNow;
            var pendingRows = new List<AtlasTracerouteHopGeoEntity>();

            foreach (var hopIp in normalized)
            {
                // Complete rows get no ASN, PTR or hostname normalization refresh and are never
                // added to pendingRows.
                if (existing.TryGetValue(hopIp, out var cached)
                    && cached.RefinementStatusKind == AtlasHopRefinementStatusKind.Complete)
                {
                    result[hopIp] = cached;
                    continue;
                }

                // A stored but unfinished row is reused, so its Id and CreatedAtUtc are kept;
                // otherwise a new Pending row with a fresh Guid is built.
                var row = cached ?? new AtlasTracerouteHopGeoEntity
                {
                    Id = Guid.NewGuid(),
                    HopIp = hopIp,
                    CreatedAtUtc = now,
                    RefinementStatusKind = AtlasHopRefinementStatusKind.Pending
                };

                // A landmark match outranks PTR and ASN data and is marked Complete with a fixed
                // 10 km radius, so later calls return it from the cache.
                var landmark = landmarks.FirstOrDefault(x => x.Ipv4 == hopIp);
                if (landmark is not null)
                {
                    ApplyResolved(row, landmark.City, landmark.CountryCode, landmark.Latitude, landmark.Longitude,
                        landmark.Hostname, landmark.Asn, landmark.CarrierKind, AtlasHopRefinementStatusKind.Complete,
                        radiusKm: 10d, now);
                }
                else
                {
                    // Both lookups are awaited in turn for each unresolved hop, so a batch of 20
                    // such hops makes 40 sequential calls.
                    var asn = await _asnEnrichment.ResolveAsnForIpAsync(hopIp, cancellationToken).ConfigureAwait(false);
                    var hostname = await _ptrResolution.ResolveHostnameAsync(hopIp, cancellationToken).ConfigureAwait(false);

                    row.Hostname = hostname;
                    row.Asn = asn;
                    row.CarrierKind = hostname is null
                        ? null
                        : AtlasTier1CarrierRegistry.ResolveCarrier(hostname, asn);

                    // A parsed hostname supplies its own status and radius, and its ASN and
                    // carrier replace the values set just above.
                    if (hostname is not null
                        && AtlasCarrierHostnameLocationParser.TryParse(hostname, asn, out var parsed))
                    {
                        ApplyResolved(row, parsed.City, parsed.CountryCode, parsed.Latitude, parsed.Longitude,
                            hostname, parsed.Asn, parsed.CarrierKind, parsed.RefinementStatusKind, parsed.GeoRadiusKm, now);
                    }
                    else
                    {
                        // Carrier core / ISP hops: never pin CC centroid or capital city — RTT stitching only.
                        _ = row.Asn is > 0 && AtlasTier1CarrierRegistry.IsTier1Asn(row.Asn);
                        // Only the status is reset here, so a reused row keeps any coordinates,
                        // city and radius it held from earlier passes.
                        row.RefinementStatusKind = AtlasHopRefinementStatusKind.Pending;
                    }
                }

                // UpdatedAtUtc takes the single batch time shared by every row in this call.
                _hopDeviceCluster.ApplyNormalizedHostname(row);
                row.UpdatedAtUtc = now;
                // Only new rows need Add, because reused rows are already tracked; pendingRows
                // carries these unsaved rows, which database queries cannot yet see.
                if (cached is null)
                {
                    db.AtlasTracerouteHopGeos.Add(row);
                    pendingRows.Add(row);
                }

                result[hopIp] = row;
            }

            foreach (var row in result.Values)
            {
                await _hopDeviceCluster.EnsureDeviceLinkAsync(db, row, pendingRows, cancellationToken).ConfigureAwait(false);
            }

            // The first save writes the rows before LinkHopAsync, which receives only an IP; the
            // second save writes whatever the linking changed.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            foreach (var ip in normalized)
            {
                await _hopDeviceCluster.LinkHopAsync(db, ip, cancellationToken).ConfigureAwait(false);
            }

            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            return result;
        }
        finally
        {
            // Disposal sits in finally so the context is released on cancellation or a failed save
            // too.
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Nothing is created, looked up externally or saved here; an IP with neither a stored row nor
    /// a landmark is left out of the result.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, AtlasTracerouteHopGeoEntity>> ResolveManyCachedAsync(
        IReadOnlyList<string> hopIps,
        CancellationToken cancellationToken = default)
    {
        var normalized = hopIps
            .Where(IsPublicRoutableIpv4)
            .Select(x => x.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Returns early on an empty list, whereas ResolveManyAsync still opens a context and runs
        // its queries.
        if (normalized.Count == 0)
        {
            return new Dictionary<string, AtlasTracerouteHopGeoEntity>(StringComparer.Ordinal);
        }

        var db = await _dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await db.AtlasTracerouteHopGeos.AsNoTracking()
                .Where(x => normalized.Contains(x.HopIp))
                .ToDictionaryAsync(x => x.HopIp, StringComparer.Ordinal, cancellationToken)
                .ConfigureAwait(false);

            // Gathers the distinct canonical ids so that all canonical rows load in one extra
            // query, which is skipped when there are none.
            var canonicalIds = existing.Values
                .Select(x => x.IdCanonicalTracerouteHopGeo)
                .Where(x => x.HasValue)
                .Select(x => x!.Value)
                .Distinct()
                .ToList();

            var canonicalById = canonicalIds.Count == 0
                ? new Dictionary<Guid, AtlasTracerouteHopGeoEntity>()
                : await db.AtlasTracerouteHopGeos.AsNoTracking()
                    .Where(x => canonicalIds.Contains(x.Id))
                    .ToDictionaryAsync(x => x.Id, cancellationToken)
                    .ConfigureAwait(false);

            var landmarks = await db.AtlasGeoReferenceTargets.AsNoTracking()
                .Where(x => x.Ipv4 != null && normalized.Contains(x.Ipv4))
                .ToListAsync(cancellationToken)
                .ConfigureAwait(false);

            var result = new Dictionary<string, AtlasTracerouteHopGeoEntity>(StringComparer.Ordinal);
            foreach (var hopIp in normalized)
            {
                // A stored row wins over a landmark even while it is still Pending.
                if (existing.TryGetValue(hopIp, out var cached))
                {
                    result[hopIp] = ResolveCanonicalHopGeo(cached, canonicalById);
                    continue;
                }

                var landmark = landmarks.FirstOrDefault(x => x.Ipv4 == hopIp);
                if (landmark is not null)
                {
                    // Each landmark hit becomes a fresh, unsaved entity whose Id keeps the default
                    // Guid.
                    result[hopIp] = LandmarkToHopGeo(hopIp, landmark);
                }
            }

            return result;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    private static AtlasTracerouteHopGeoEntity ResolveCanonicalHopGeo(
        AtlasTracerouteHopGeoEntity row,
        IReadOnlyDictionary<Guid, AtlasTracerouteHopGeoEntity> canonicalById)
    {
        // When the canonical id is set but that row did not load, the hop's own values are
        // returned unchanged.
        if (row.IdCanonicalTracerouteHopGeo is Guid canonicalId
            && canonicalById.TryGetValue(canonicalId, out var canonical))
        {
            return AtlasHopDeviceGeoRules.OverlayDeviceGeoForRead(row, canonical);
        }

        return row;
    }

    /// <summary>
    /// Follows the landmark branch of ResolveManyAsync but sets SampleCount to 10 and leaves
    /// GeoRadiusKm and ResolvedAtUtc null.
    /// </summary>
    private static AtlasTracerouteHopGeoEntity LandmarkToHopGeo(string hopIp, AtlasGeoReferenceTargetEntity landmark) =>
        new()
        {
            HopIp = hopIp,
            City = landmark.City,
            CountryCode = landmark.CountryCode,
            Latitude = landmark.Latitude,
            Longitude = landmark.Longitude,
            Hostname = landmark.Hostname,
            Asn = landmark.Asn,
            CarrierKind = landmark.CarrierKind,
            RefinementStatusKind = AtlasHopRefinementStatusKind.Complete,
            SampleCount = 10
        };

    internal static bool IsPublicRoutableIpv4(string ip)
    {
        if (!IPAddress.TryParse(ip, out var address) || address.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var bytes = address.GetAddressBytes();
        if (bytes[0] == 10)
        {
            return false;
        }

        if (bytes[0] == 172 && bytes[1] is >= 16 and <= 31)
        {
            return false;
        }

        if (bytes[0] == 192 && bytes[1] == 168)
        {
            return false;
        }

        if (bytes[0] == 127)
        {
            return false;
        }

        if (bytes[0] == 0)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Overwrites the location fields, hostname, ASN and carrier with the given values, nulls
    /// included, and stamps ResolvedAtUtc; the caller sets UpdatedAtUtc.
    /// </summary>
    private static void ApplyResolved(AtlasTracerouteHopGeoEntity row, string city, string countryCode,
        double lat, double lon, string? hostname, int? asn, AtlasCarrierKind? carrier,
        AtlasHopRefinementStatusKind refinement, double radiusKm, DateTime now)
    {
        row.City = city;
        row.CountryCode = countryCode;
        row.Latitude = lat;
        row.Longitude = lon;
        row.Hostname = hostname;
        row.Asn = asn;
        row.CarrierKind = carrier;
        row.RefinementStatusKind = refinement;
        row.GeoRadiusKm = radiusKm;
        row.ResolvedAtUtc = now;
    }
}
