/*
 * Converts aggregated contributor×hop best-RTT rows into triangulation samples, each located at a
 * reference landmark or at the effective coordinates of the PoP linked to the measuring agent. The
 * async method loads the referenced landmarks, all mesh profiles that have a PoP, and those PoPs,
 * then hands lookup dictionaries to the synchronous builder. The synchronous builder can also be
 * called directly with prebuilt dictionaries. Rows that cannot be placed on the map are dropped
 * without error.
 */
using AlreLio.Data;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Conversion des lignes agrégées contributeur×hop en échantillons RTT (landmark RIPE ou PoP Atlas).
/// </summary>
internal static class AtlasHopGeoContributorRttSampleBuilder
{
    internal static async Task<IReadOnlyList<AtlasRttTriangulationSample>> BuildFromHopBestRttRowsAsync(
        AlreLioDbContext db,
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows,
        CancellationToken cancellationToken)
    {
        if (bestRows.Count == 0)
        {
            return [];
        }

        // Guid.Empty landmark ids are excluded, so they never reach the query and cannot match a
        // landmark.
        List<Guid> landmarkIds = bestRows
            .Where(b => b.LandmarkId is { } id && id != Guid.Empty)
            .Select(b => b.LandmarkId!.Value)
            .Distinct()
            .ToList();
        Dictionary<Guid, AtlasGeoReferenceTargetEntity> landmarks = landmarkIds.Count == 0
            ? new Dictionary<Guid, AtlasGeoReferenceTargetEntity>()
            : await db.AtlasGeoReferenceTargets.AsNoTracking()
                .Where(x => landmarkIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, cancellationToken)
                .ConfigureAwait(false);

        // Loads every profile that has a PoP, not only those of the agents in the rows, so the
        // agent-to-PoP map covers any SourceAgentId.
        List<AtlasAgentMeshProfileEntity> profiles = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.IdAtlasPop != null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        List<Guid> popIds = profiles
            .Where(x => x.IdAtlasPop.HasValue)
            .Select(x => x.IdAtlasPop!.Value)
            .Distinct()
            .ToList();
        Dictionary<Guid, AtlasPopEntity> pops = popIds.Count == 0
            ? new Dictionary<Guid, AtlasPopEntity>()
            : await db.AtlasPops.AsNoTracking()
                .Where(x => popIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, cancellationToken)
                .ConfigureAwait(false);
        // Each agent is expected to have at most one profile with a PoP; a duplicate IdAgent makes
        // ToDictionary throw.
        Dictionary<Guid, Guid> popByAgentId = profiles
            .Where(x => x.IdAtlasPop.HasValue)
            .ToDictionary(x => x.IdAgent, x => x.IdAtlasPop!.Value);

        return BuildFromHopBestRttRows(bestRows, landmarks, pops, popByAgentId);
    }

    internal static IReadOnlyList<AtlasRttTriangulationSample> BuildFromHopBestRttRows(
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows,
        IReadOnlyDictionary<Guid, AtlasGeoReferenceTargetEntity> landmarks,
        IReadOnlyDictionary<Guid, AtlasPopEntity> pops,
        IReadOnlyDictionary<Guid, Guid> popByAgentId)
    {
        List<AtlasRttTriangulationSample> list = [];
        foreach (AtlasTriangulationContributorBestRttRow row in bestRows)
        {
            // A non-positive RTT carries no distance bound, so the row produces no sample.
            if (row.BestRttMs <= 0)
            {
                continue;
            }

            // The match is exact and case-sensitive; any other kind, including null, is treated as
            // an agent measurement located through its PoP.
            if (string.Equals(row.ProbeSourceKind, "ripe", StringComparison.Ordinal))
            {
                if (row.LandmarkId is not { } lid ||
                    !landmarks.TryGetValue(lid, out AtlasGeoReferenceTargetEntity? lm))
                {
                    continue;
                }

                // The sample id is the landmark Guid in "N" format, 32 hex digits without hyphens.
                list.Add(new AtlasRttTriangulationSample(
                    lm.Latitude,
                    lm.Longitude,
                    lm.CountryCode,
                    row.BestRttMs,
                    lid.ToString("N")));
                continue;
            }

            // The agent must resolve to a PoP, and that PoP must have been loaded; otherwise the
            // row is skipped.
            if (row.SourceAgentId is not { } agentId ||
                !popByAgentId.TryGetValue(agentId, out Guid popId) ||
                !pops.TryGetValue(popId, out AtlasPopEntity? pop))
            {
                continue;
            }

            (double? navLat, double? navLon) = AtlasPopGeoCoordinates.EffectiveForHopObserver(pop);
            // A PoP without effective coordinates for hop observation cannot serve as an observer,
            // so the row is dropped.
            if (navLat is not { } lat || navLon is not { } lon)
            {
                continue;
            }

            // The id is the PoP's, not the agent's, so two agents sharing a PoP produce samples
            // with the same id.
            list.Add(new AtlasRttTriangulationSample(
                lat,
                lon,
                pop.CountryCode,
                row.BestRttMs,
                popId.ToString("N")));
        }

        return list;
    }
}
