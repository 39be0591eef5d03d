/*
 * Turns per-observer best-RTT rows into a sorted list of triangulation contributor items, with one
 * builder for a PoP target and one for a hop target. Each builder first loads, in a few batched
 * queries, the landmarks and mesh agent names that the rows reference. It then walks the rows
 * once, drops those lacking a positive RTT or the data they point to, and builds one item per
 * remaining row. The hop builder also resolves each mesh agent's PoP through its mesh profile to
 * place the observer. Both builders share the same ordering, sample-count resolution and timestamp
 * formatting.
 */
using AlreLio.Atlas.ClickHouse;
using AlreLio.Atlas.Ripe;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Holds no state: all data comes from the context and rows passed into each call.
/// </summary>
internal static class AtlasTriangulationContributorListBuilder
{
    /// <summary>
    /// Every item is placed at the landmark its row names, so mesh rows without a known landmark
    /// are dropped too. The two window parameters are passed unchanged to ResolveSampleCount for
    /// each row.
    /// </summary>
    internal static async Task<IReadOnlyList<AtlasTriangulationContributorListItemResponse>> BuildForPopTargetAsync(
        AlreLioDbContext db,
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows,
        IReadOnlyDictionary<AtlasTriangulationContributorWindowSampleCounts.ContributorObserverKey, int>? windowSampleCounts = null,
        bool useWindowSampleCounts = false,
        CancellationToken cancellationToken = default)
    {
        // An empty input returns an empty array without querying the database.
        if (bestRows.Count == 0)
            return Array.Empty<AtlasTriangulationContributorListItemResponse>();

        // Distinct non-empty ids let one Contains query load all landmarks. Guid.Empty is excluded
        // here, so a row carrying it later misses the lookup and is skipped.
        var landmarkIds = bestRows.Where(b => b.LandmarkId is { } g && g != Guid.Empty)
            .Select(b => b.LandmarkId!.Value).Distinct().ToList();
        // When there are no ids, an empty dictionary replaces the query so that later lookups
        // simply miss.
        var landmarks = landmarkIds.Count == 0
            ? new Dictionary<Guid, AtlasGeoReferenceTargetEntity>()
            : await db.AtlasGeoReferenceTargets.AsNoTracking()
                .Where(x => landmarkIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, cancellationToken).ConfigureAwait(false);

        // Only rows whose kind is exactly "mesh" (ordinal, case-sensitive) need agent names,
        // because RIPE rows are labelled from their landmark.
        var meshAgentIds = bestRows
            .Where(b => string.Equals(b.ProbeSourceKind, "mesh", StringComparison.Ordinal)
                        && b.SourceAgentId is { } sourceAgentId
                        && sourceAgentId != Guid.Empty)
            .Select(b => b.SourceAgentId!.Value)
            .Distinct()
            .ToList();
        // Agents that are not found stay absent, and their items fall back to the id in "N"
        // format.
        var agentNames = meshAgentIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Agents.AsNoTracking()
                .Where(x => meshAgentIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken).ConfigureAwait(false);

        var contributors = new List<AtlasTriangulationContributorListItemResponse>();
        foreach (var s in bestRows)
        {
            // A row is skipped when its best RTT is zero or negative, when its landmark id is
            // null, or when that landmark was not loaded. For example, a row with BestRttMs 0 is
            // dropped before any kind check.
            if (s.BestRttMs <= 0 || s.LandmarkId is not { } landmarkId || !landmarks.TryGetValue(landmarkId, out var landmark))
                continue;

            // Any kind other than exactly "ripe" takes the mesh path below.
            if (string.Equals(s.ProbeSourceKind, "ripe", StringComparison.Ordinal))
            {
                // The source label prefers Hostname over Name, which is the reverse of the
                // observer label. If both are null, it ends as "landmark " followed by the id as
                // 32 hex digits.
                contributors.Add(new AtlasTriangulationContributorListItemResponse
                {
                    ProbeSourceKind = "ripe",
                    SampleKind = AtlasTriangulationContributorSampleKind.ForPopBatch(s.ProbeSourceKind),
                    RttMs = s.BestRttMs,
                    SampleCount = AtlasTriangulationContributorWindowSampleCounts.ResolveSampleCount(
                        s,
                        windowSampleCounts,
                        useWindowSampleCounts),
                    CountryCode = landmark.CountryCode,
                    ObserverLabel = landmark.Name ?? landmark.Hostname,
                    ObserverLatitude = landmark.Latitude,
                    ObserverLongitude = landmark.Longitude,
                    SourceLabel = landmark.Hostname ?? landmark.Name ?? $"landmark {landmarkId:N}",
                    LastSampleDetectedAtUtc = FormatLastSampleDetectedAtUtc(s.BestDetectedAtUtc)
                });
                // Without this continue, a RIPE row would also be added as a mesh item.
                continue;
            }

            // A mesh row needs a non-empty agent id, or it is dropped.
            if (s.SourceAgentId is not { } sourceAgentId || sourceAgentId == Guid.Empty) continue;

            // Even here the observer is the landmark; only the source label comes from the agent.
            contributors.Add(new AtlasTriangulationContributorListItemResponse
            {
                ProbeSourceKind = "mesh",
                SampleKind = AtlasTriangulationContributorSampleKind.ForPopBatch(s.ProbeSourceKind),
                RttMs = s.BestRttMs,
                SampleCount = AtlasTriangulationContributorWindowSampleCounts.ResolveSampleCount(
                    s,
                    windowSampleCounts,
                    useWindowSampleCounts),
                CountryCode = landmark.CountryCode,
                ObserverLabel = landmark.Name ?? landmark.Hostname,
                ObserverLatitude = landmark.Latitude,
                ObserverLongitude = landmark.Longitude,
                SourceLabel = agentNames.TryGetValue(sourceAgentId, out var sourceAgentName) ? sourceAgentName : sourceAgentId.ToString("N"),
                LastSampleDetectedAtUtc = FormatLastSampleDetectedAtUtc(s.BestDetectedAtUtc)
            });
        }

        return OrderContributors(contributors);
    }

    /// <summary>
    /// RIPE rows are handled as in the PoP builder, but mesh rows need no landmark. Their position,
    /// label and country come from the agent's PoP instead. The sample kind comes from
    /// ResolveHopSampleKind rather than ForPopBatch.
    /// </summary>
    internal static async Task<IReadOnlyList<AtlasTriangulationContributorListItemResponse>> BuildForHopTargetAsync(
        AlreLioDbContext db,
        IReadOnlyList<AtlasTriangulationContributorBestRttRow> bestRows,
        IReadOnlyDictionary<AtlasTriangulationContributorWindowSampleCounts.ContributorObserverKey, int>? windowSampleCounts = null,
        bool useWindowSampleCounts = false,
        CancellationToken cancellationToken = default)
    {
        if (bestRows.Count == 0)
            return Array.Empty<AtlasTriangulationContributorListItemResponse>();

        var landmarkIds = bestRows.Where(b => b.LandmarkId is { } g && g != Guid.Empty)
            .Select(b => b.LandmarkId!.Value).Distinct().ToList();
        var landmarks = landmarkIds.Count == 0
            ? new Dictionary<Guid, AtlasGeoReferenceTargetEntity>()
            : await db.AtlasGeoReferenceTargets.AsNoTracking()
                .Where(x => landmarkIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, cancellationToken).ConfigureAwait(false);

        var meshAgentIds = bestRows
            .Where(b => string.Equals(b.ProbeSourceKind, "mesh", StringComparison.Ordinal)
                        && b.SourceAgentId is { } sourceAgentId
                        && sourceAgentId != Guid.Empty)
            .Select(b => b.SourceAgentId!.Value)
            .Distinct()
            .ToList();
        var agentNames = meshAgentIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Agents.AsNoTracking()
                .Where(x => meshAgentIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, x => x.Name, cancellationToken).ConfigureAwait(false);

        // Loads only the profiles of these agents that have a PoP assigned. The PoP ids from these
        // profiles drive the next two queries.
        var meshProfilesForAgents = meshAgentIds.Count == 0
            ? new List<AtlasAgentMeshProfileEntity>()
            : await db.AtlasAgentMeshProfiles.AsNoTracking()
                .Where(x => meshAgentIds.Contains(x.IdAgent) && x.IdAtlasPop != null)
                .ToListAsync(cancellationToken).ConfigureAwait(false);

        var popIds = meshProfilesForAgents
            .Where(x => x.IdAtlasPop is not null)
            .Select(x => x.IdAtlasPop!.Value)
            .Distinct()
            .ToList();
        // Each PoP is loaded once, however many agents share it.
        var popEntities = popIds.Count == 0
            ? new Dictionary<Guid, AtlasPopEntity>()
            : await db.AtlasPops.AsNoTracking()
                .Where(x => popIds.Contains(x.Id))
                .ToDictionaryAsync(x => x.Id, cancellationToken).ConfigureAwait(false);

        // Maps each agent to one PoP id. ToDictionary throws ArgumentException if two loaded
        // profiles share an IdAgent.
        var meshLocalityByAgentId = meshProfilesForAgents
            .Where(x => x.IdAtlasPop is not null)
            .ToDictionary(x => x.IdAgent, x => x.IdAtlasPop!.Value);

        var contributors = new List<AtlasTriangulationContributorListItemResponse>();
        foreach (var s in bestRows)
        {
            // The RTT check comes first; only RIPE rows need a landmark.
            if (s.BestRttMs <= 0) continue;

            if (string.Equals(s.ProbeSourceKind, "ripe", StringComparison.Ordinal))
            {
                if (s.LandmarkId is not { } landmarkId || !landmarks.TryGetValue(landmarkId, out var landmark)) continue;
                contributors.Add(new AtlasTriangulationContributorListItemResponse
                {
                    ProbeSourceKind = "ripe",
                    SampleKind = ResolveHopSampleKind(s),
                    RttMs = s.BestRttMs,
                    SampleCount = AtlasTriangulationContributorWindowSampleCounts.ResolveSampleCount(
                        s,
                        windowSampleCounts,
                        useWindowSampleCounts),
                    CountryCode = landmark.CountryCode,
                    ObserverLabel = landmark.Name ?? landmark.Hostname,
                    ObserverLatitude = landmark.Latitude,
                    ObserverLongitude = landmark.Longitude,
                    SourceLabel = landmark.Hostname ?? landmark.Name ?? $"landmark {landmarkId:N}",
                    LastSampleDetectedAtUtc = FormatLastSampleDetectedAtUtc(s.BestDetectedAtUtc)
                });
                continue;
            }

            if (s.SourceAgentId is not { } sourceAgentId || sourceAgentId == Guid.Empty) continue;
            // These stay null unless the PoP or agent-name lookup below fills them.
            var observerLatitude = default(double?);
            var observerLongitude = default(double?);
            string? metroCode = null;
            string? countryCode = null;
            // Both lookups must hit: the agent needs a profile with a PoP, and that PoP row must
            // exist. Coordinates then come from AtlasPopGeoCoordinates.Effective, and the PoP name
            // and country become the observer label and country.
            if (meshLocalityByAgentId.TryGetValue(sourceAgentId, out var popId) && popEntities.TryGetValue(popId, out var pop))
            {
                var (lat, lon) = AtlasPopGeoCoordinates.Effective(pop);
                observerLatitude = lat;
                observerLongitude = lon;
                metroCode = pop.Name;
                countryCode = pop.CountryCode;
            }
            else if (agentNames.TryGetValue(sourceAgentId, out var agentName) && !string.IsNullOrWhiteSpace(agentName))
            {
                // With no resolved PoP, only a non-blank agent name is used as the observer label.
                // Coordinates and country stay null.
                metroCode = agentName;
            }

            // The source label is the agent name when found, otherwise the id in "N" format.
            contributors.Add(new AtlasTriangulationContributorListItemResponse
            {
                ProbeSourceKind = "mesh",
                SampleKind = ResolveHopSampleKind(s),
                RttMs = s.BestRttMs,
                SampleCount = AtlasTriangulationContributorWindowSampleCounts.ResolveSampleCount(
                    s,
                    windowSampleCounts,
                    useWindowSampleCounts),
                CountryCode = countryCode,
                ObserverLabel = metroCode,
                ObserverLongitude = observerLongitude,
                ObserverLatitude = observerLatitude,
                SourceLabel = agentNames.TryGetValue(sourceAgentId, out var sourceAgentName) ? sourceAgentName : sourceAgentId.ToString("N"),
                LastSampleDetectedAtUtc = FormatLastSampleDetectedAtUtc(s.BestDetectedAtUtc)
            });
        }

        return OrderContributors(contributors);
    }

    /// <summary>
    /// Items are sorted by RTT ascending, with ordinal string tie-breakers giving equal-RTT items a
    /// culture-independent order. For example, two items at 12 ms order "mesh_hop" before "ripe".
    /// Null strings sort before non-null ones.
    /// </summary>
    private static List<AtlasTriangulationContributorListItemResponse> OrderContributors(
        List<AtlasTriangulationContributorListItemResponse> contributors)
    {
        return contributors
            .OrderBy(x => x.RttMs)
            .ThenBy(x => x.SampleKind, StringComparer.Ordinal)
            .ThenBy(x => x.ProbeSourceKind, StringComparer.Ordinal)
            .ThenBy(x => x.ObserverLabel, StringComparer.Ordinal)
            .ThenBy(x => x.SourceLabel, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// A non-blank SampleKind on the row wins. Otherwise RIPE rows get "ripe" and all other rows
    /// get "mesh_hop"; for example, a mesh row with SampleKind " " yields "mesh_hop".
    /// </summary>
    private static string ResolveHopSampleKind(AtlasTriangulationContributorBestRttRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.SampleKind))
            return row.SampleKind;
        return string.Equals(row.ProbeSourceKind, "ripe", StringComparison.Ordinal)
            ? "ripe"
            : "mesh_hop";
    }

    /// <summary>
    /// A null time yields a null field; any other value is formatted by
    /// AtlasClickHouseTimestamps.FormatIsoUtcZ.
    /// </summary>
    private static string? FormatLastSampleDetectedAtUtc(DateTime? value)
    {
        if (value is not { } utc) return null;
        return AtlasClickHouseTimestamps.FormatIsoUtcZ(utc);
    }
}
