/*
 * Decides whether a hop IP counts as already covered within a cooldown window, so callers can tell
 * if it still needs work. It reads the hop's geo row without tracking and returns false when the
 * row is missing or retriangulation rules flag it. For Estimated or Refined rows, a recent
 * completed ICMP refinement measurement counts only when the row has coordinates or a registered
 * complete estimate. Resolved rows resolved since the cutoff count without any measurement query,
 * and every other case falls back to that measurement query.
 */
using AlreLio.Atlas;
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

public sealed partial class AtlasGeoTriangulationTaskService : IAtlasGeoTriangulationTaskService
{
    private async Task<bool> HasRegisteredPingAsync(
        AlreLioDbContext db,
        string hopIp,
        DateTime cooldownCutoff,
        CancellationToken cancellationToken)
    {
        var geo = await db.AtlasTracerouteHopGeos.AsNoTracking().FirstOrDefaultAsync(x => x.HopIp == hopIp, cancellationToken).ConfigureAwait(false);
        if (geo is null)
        {
            return false;
        }

        // A recent ping alone is not enough here: it must be backed by both latitude and
        // longitude, or by a complete estimate.
        if (geo.RefinementStatusKind is AtlasHopRefinementStatusKind.Estimated or AtlasHopRefinementStatusKind.Refined)
        {
            if (AtlasHopGeoRetriangulationRules.NeedsRetriangulation(geo))
            {
                return false;
            }

            var hasCompletedPing = await db.AtlasRipeMeasurements.AsNoTracking()
                .AnyAsync(
                    x => x.TargetIpv4 == hopIp
                         && x.PurposeKind == AtlasRipeMeasurementPurpose.HopIcmpRefinement
                         && x.StatusKind == AtlasRipeMeasurementStatus.Completed
                         && x.CompletedAtUtc != null
                         && x.CompletedAtUtc >= cooldownCutoff,
                    cancellationToken)
                .ConfigureAwait(false);

            if (hasCompletedPing && geo.Latitude.HasValue && geo.Longitude.HasValue)
            {
                return true;
            }

            // With a ping but missing coordinates, the result depends on the complete-estimate
            // check; without a ping this path returns false either way.
            if (!AtlasHopDeviceGeoRules.HasRegisteredCompleteEstimate(geo))
            {
                return false;
            }

            return hasCompletedPing;
        }

        if (AtlasHopGeoRetriangulationRules.NeedsRetriangulation(geo))
        {
            return false;
        }

        // Example: cutoff 10:00 and ResolvedAtUtc 10:05 returns true with no database query;
        // ResolvedAtUtc 09:55 falls through to the measurement check.
        if (geo is { RefinementStatusKind: AtlasHopRefinementStatusKind.Resolved, ResolvedAtUtc: not null }
            && geo.ResolvedAtUtc >= cooldownCutoff)
        {
            return true;
        }

        // Same query as for Estimated or Refined rows, but with no coordinate or estimate
        // requirement.
        return await db.AtlasRipeMeasurements.AsNoTracking()
            .AnyAsync(
                x => x.TargetIpv4 == hopIp
                     && x.PurposeKind == AtlasRipeMeasurementPurpose.HopIcmpRefinement
                     && x.StatusKind == AtlasRipeMeasurementStatus.Completed
                     && x.CompletedAtUtc != null
                     && x.CompletedAtUtc >= cooldownCutoff,
                cancellationToken)
            .ConfigureAwait(false);
    }
}
