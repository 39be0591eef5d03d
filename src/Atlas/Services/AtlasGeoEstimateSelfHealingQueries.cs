/*
 * Reports whether an open "atlas.geo.triangulate" task exists whose payload is a hop target for
 * the given address.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

internal static class AtlasGeoEstimateSelfHealingQueries
{
    /// <summary>
    /// The address match is ordinal, so only an identical string counts; payloads are read with
    /// AtlasGeoTriangulateTaskPayload.Deserialize.
    /// </summary>
    internal static Task<bool> HasOpenHopGeoTaskAsync(
        AlreLioDbContext db,
        string hopIp,
        CancellationToken cancellationToken) =>
        AlreLio.Data.Persistence.Tasks.AlreLioOpenTaskLookup.HasOpenTaskAsync(
            db,
            "atlas.geo.triangulate",
            payload => payload.IsHopTarget
                       && string.Equals(payload.TargetIpv4, hopIp, StringComparison.Ordinal),
            AtlasGeoTriangulateTaskPayload.Deserialize,
            cancellationToken);
}
