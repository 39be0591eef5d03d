/*
 * Pushes a PoP's triangulated position onto the traceroute hop geo row for that PoP's
 * representative public IPv4. It resolves the representative, looks up the hop by IP, asks the
 * device rules which row receives the write, and applies a provisional estimate to that row. When
 * that row is a different entity from the hop, the hop is brought in line with it. Entities are
 * only changed on the passed context and nothing is saved here, so the caller must persist the
 * changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using GeoEntity = AlreLio.Shared.Persistence.Atlas.AtlasTracerouteHopGeoEntity;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

internal static class AtlasPopRepresentativeHopGeoSync
{
    /// <summary>
    /// Returns without changes when there is no representative, its IPv4 is not publicly routable,
    /// or no hop row has that IP.
    /// </summary>
    internal static async Task TryApplyPopTriangulationToRepresentativeHopAsync(
        AlreLioDbContext db,
        Guid idAtlasPop,
        double latitude,
        double longitude,
        double geoRadiusKm,
        string? countryCode,
        int sampleCount,
        bool popTriangulationComplete,
        DateTime utcNow,
        CancellationToken cancellationToken)
    {
        AtlasPopPathTracePlanService.PopRepresentative? representative =
            await AtlasPopPathTracePlanService.TryResolveRepresentativeAsync(db, idAtlasPop, cancellationToken)
                .ConfigureAwait(false);
        if (representative is null
            || !RipeAtlasTargetIpv4Policy.IsPublicRoutable(representative.PublicIpv4))
        {
            return;
        }

        GeoEntity? hop = await db.AtlasTracerouteHopGeos
            .FirstOrDefaultAsync(x => x.HopIp == representative.PublicIpv4, cancellationToken)
            .ConfigureAwait(false);
        if (hop is null)
        {
            return;
        }

        // The write target may be a different row from the hop itself, and the reference check
        // below depends on that.
        GeoEntity geoTarget = await AtlasHopDeviceGeoRules.ResolveGeoWriteTargetAsync(db, hop, cancellationToken)
            .ConfigureAwait(false);
        // A registered complete estimate within 10 km of the new point is kept. For example, a
        // stored point 4 km away ends the call unchanged, while one 12 km away goes on to be
        // re-applied.
        if (popTriangulationComplete
            && AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(geoTarget)
            && geoTarget.Latitude is { } completeLat
            && geoTarget.Longitude is { } completeLon
            && AtlasGeoTriangulationEstimator.HaversineDistanceKm(
                completeLat,
                completeLon,
                latitude,
                longitude) <= 10.0d)
        {
            return;
        }

        AtlasHopMeshGeoEstimateApply.ApplyResult result =
            AtlasHopMeshGeoEstimateApply.ApplyProvisionalEstimate(
                geoTarget,
                (latitude, longitude, geoRadiusKm),
                countryCode,
                sampleCount,
                utcNow,
                popTriangulationComplete);

        if (!ReferenceEquals(hop, geoTarget))
        {
            // A completed apply copies the new values to the hop. Otherwise the hop takes the
            // target's current coordinates and is marked Pending. If the target has no
            // coordinates, only UpdatedAtUtc changes.
            if (result.Completed)
            {
                hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Complete;
                hop.Latitude = latitude;
                hop.Longitude = longitude;
                hop.GeoRadiusKm = geoRadiusKm;
                hop.ResolvedAtUtc = utcNow;
            }
            else if (geoTarget.Latitude.HasValue && geoTarget.Longitude.HasValue)
            {
                hop.Latitude = geoTarget.Latitude;
                hop.Longitude = geoTarget.Longitude;
                hop.GeoRadiusKm = geoTarget.GeoRadiusKm;
                hop.RefinementStatusKind = AtlasHopRefinementStatusKind.Pending;
            }

            hop.UpdatedAtUtc = utcNow;
        }
    }
}
