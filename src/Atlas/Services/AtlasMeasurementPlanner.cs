using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Builds an agent's plan from the catalogue (geo reference landmarks for triangulation) and the
/// mesh (the other mesh agents' public addresses), and keeps one live revision per agent in
/// <c>atlas_measurement_plan_revision</c>. The plan hash is a SHA-256 over the entries, so an
/// unchanged plan keeps its hash and ETag.
/// </summary>
public sealed class AtlasMeasurementPlanner(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    AtlasConfig atlasConfig) : IAtlasMeasurementPlanner
{
    /// <summary>
    /// Triangulation entries are recognised by this key prefix, but path traces by SectionKind.
    /// Every key embeds its prefix, so changing one changes all keys and the plan hash.
    /// </summary>
    private const string TriangulationTestKeyPrefix = "triangulation:";
    private const string MeshTestKeyPrefix = "mesh:";
    private const string PathTraceTestKeyPrefix = "path:";

    /// <summary>
    /// Null only when the agent has no live mesh profile. A disabled profile still gets
    /// triangulation entries, and with the bootstrap off its plan is empty but still hashed.
    /// </summary>
    public async Task<AtlasMeasurementPlanResponse?> BuildPlanForAgentAsync(
        Guid agentId,
        bool includeTriangulationBootstrap = true,
        CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var profile = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .FirstOrDefaultAsync(x => x.IdAgent == agentId && x.DeletedAt == null, cancellationToken)
            .ConfigureAwait(false);
        if (profile is null)
        {
            return null;
        }

        var entries = new List<AtlasMeasurementPlanEntry>();
        if (profile.Enabled)
        {
            entries.AddRange(await BuildMeshEntriesAsync(db, agentId, cancellationToken).ConfigureAwait(false));
        }

        if (includeTriangulationBootstrap)
        {
            entries.AddRange(await BuildTriangulationEntriesAsync(db, cancellationToken).ConfigureAwait(false));
        }

        return RecomputeHash(entries);
    }

    /// <summary>
    /// Path traces are not built by the catalogue or mesh steps, so they are carried over from the
    /// persisted plan; otherwise a rebuild would drop them. With no live profile, a plan of the
    /// kept path traces alone is returned.
    /// </summary>
    public async Task<AtlasMeasurementPlanResponse?> BuildPlanForAgentPreservingPathTracesAsync(
        Guid agentId,
        bool includeTriangulationBootstrap = true,
        CancellationToken cancellationToken = default)
    {
        var desired = await BuildPlanForAgentAsync(agentId, includeTriangulationBootstrap, cancellationToken).ConfigureAwait(false);
        var persisted = await GetPersistedPlanAsync(agentId, cancellationToken).ConfigureAwait(false);
        // A missing or unreadable persisted plan keeps no path traces.
        var pathTraces = persisted is null ? [] : ExtractPathTraceEntries(persisted.Entries);
        if (desired is null)
        {
            return pathTraces.Count == 0 ? null : RecomputeHash(pathTraces);
        }

        return pathTraces.Count == 0 ? desired : RecomputeHash(desired.Entries.Concat(pathTraces).ToList());
    }

    public async Task<AtlasMeasurementPlanResponse?> GetPersistedPlanAsync(
        Guid agentId,
        CancellationToken cancellationToken = default)
    {
        var revision = await FindLatestRevisionAsync(agentId, cancellationToken).ConfigureAwait(false);
        // Null both for no live revision and for JSON that does not parse as a plan;
        // HasUnsupportedLegacyPlanRevisionAsync tells the second case apart.
        if (revision is null || !TryDeserializePersistedPlanEntries(revision.PlanJson, out var entries))
        {
            return null;
        }

        // The hash is returned as stored, not recomputed from the entries.
        return new AtlasMeasurementPlanResponse { PlanHash = revision.PlanHash, Entries = entries! };
    }

    public async Task<bool> HasUnsupportedLegacyPlanRevisionAsync(
        Guid agentId,
        CancellationToken cancellationToken = default)
    {
        // A revision whose JSON is not a current plan (an older layout) must be rewritten.
        var revision = await FindLatestRevisionAsync(agentId, cancellationToken).ConfigureAwait(false);
        return revision is not null && !TryDeserializePersistedPlanEntries(revision.PlanJson, out _);
    }

    public async Task PersistPlanAsync(
        Guid agentId,
        AtlasMeasurementPlanResponse plan,
        CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // One timestamp marks both the soft-delete and the new revision's CreatedAtUtc.
        var now = DateTime.UtcNow;
        var live = await db.AtlasMeasurementPlanRevisions
            .Where(x => x.IdAgent == agentId && x.DeletedAt == null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // One live revision per agent: the earlier ones are soft-deleted.
        foreach (var row in live)
        {
            row.DeletedAt = now;
        }

        // The whole response, hash included, is stored, which is the shape
        // TryDeserializePersistedPlanEntries reads back.
        db.AtlasMeasurementPlanRevisions.Add(new AtlasMeasurementPlanRevisionEntity
        {
            Id = Guid.NewGuid(),
            IdAgent = agentId,
            PlanHash = plan.PlanHash,
            PlanJson = JsonSerializer.Serialize(plan, AtlasMeshJsonContext.Default.AtlasMeasurementPlanResponse),
            CreatedAtUtc = now
        });
        // The soft-deletes and the insert go out in one SaveChanges call.
        await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public static bool IsTriangulationEntry(AtlasMeasurementPlanEntry entry) =>
        entry.TestKey.StartsWith(TriangulationTestKeyPrefix, StringComparison.Ordinal);

    public static bool IsPathTraceEntry(AtlasMeasurementPlanEntry entry) =>
        AtlasMeasurementPlanSectionKinds.IsPathTraceSection(entry.SectionKind);

    /// <summary>
    /// Path-trace entries in ordinal TestKey order, the order the desired entries are built in.
    /// </summary>
    public static IReadOnlyList<AtlasMeasurementPlanEntry> ExtractPathTraceEntries(IReadOnlyList<AtlasMeasurementPlanEntry> entries) =>
        entries.Where(IsPathTraceEntry).OrderBy(x => x.TestKey, StringComparer.Ordinal).ToList();

    /// <summary>
    /// A traceroute toward the peer agent's address; the key ends in the direction label that
    /// ingestion reads back (":outbound" / ":return").
    /// </summary>
    public static AtlasMeasurementPlanEntry BuildPathTraceEntry(
        Guid peerAgentId,
        string peerIpv4,
        AtlasPathDirectionKind direction,
        Guid pathRoundId) =>
        new()
        {
            TestKey = $"{PathTraceTestKeyPrefix}{peerAgentId:N}:{direction.ToString().ToLowerInvariant()}",
            ProtocolKind = AtlasProtocolKind.Traceroute,
            IpVersionKind = AtlasIpVersionKind.Ipv4,
            TargetHost = peerIpv4,
            SectionKind = AtlasMeasurementPlanSectionKinds.PathTrace,
            PathRoundId = pathRoundId,
            IntervalSeconds = 300
        };

    /// <summary>
    /// Sorts the entries by TestKey and hashes them, so the same set always gives the same hash.
    /// </summary>
    public static AtlasMeasurementPlanResponse RecomputeHash(IReadOnlyList<AtlasMeasurementPlanEntry> entries)
    {
        // Ordinal sorting makes the order independent of culture and of input order; entries with
        // equal TestKey keep their input order.
        var ordered = entries.OrderBy(x => x.TestKey, StringComparer.Ordinal).ToList();
        var json = JsonSerializer.Serialize(ordered, AtlasMeshJsonContext.Default.ListAtlasMeasurementPlanEntry);
        // SHA-256 gives 32 bytes, so the hash is always 64 lowercase hex characters.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        return new AtlasMeasurementPlanResponse { PlanHash = hash, Entries = ordered };
    }

    public static bool TryDeserializePersistedPlanEntries(
        string? planJson,
        out IReadOnlyList<AtlasMeasurementPlanEntry>? entries)
    {
        entries = null;
        // Null, empty or whitespace input returns false without attempting to parse.
        if (string.IsNullOrWhiteSpace(planJson))
        {
            return false;
        }

        try
        {
            // The JSON literal null, or a plan without Entries, leaves entries null and so returns
            // false; exceptions other than JsonException propagate.
            entries = JsonSerializer.Deserialize(planJson, AtlasMeshJsonContext.Default.AtlasMeasurementPlanResponse)?.Entries;
        }
        catch (JsonException)
        {
            return false;
        }

        return entries is not null;
    }

    private async Task<AtlasMeasurementPlanRevisionEntity?> FindLatestRevisionAsync(Guid agentId, CancellationToken cancellationToken)
    {
        // Opens its own context, separate from any caller's.
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // If more than one revision is live, the newest by CreatedAtUtc is read.
        return await db.AtlasMeasurementPlanRevisions.AsNoTracking()
            .Where(x => x.IdAgent == agentId && x.DeletedAt == null)
            .OrderByDescending(x => x.CreatedAtUtc)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// One ping per other enabled mesh agent with a known public IPv4.
    /// </summary>
    private static async Task<IReadOnlyList<AtlasMeasurementPlanEntry>> BuildMeshEntriesAsync(
        AlreLioDbContext db, Guid agentId, CancellationToken cancellationToken)
    {
        var peerIds = await db.AtlasAgentMeshProfiles.AsNoTracking()
            .Where(x => x.Enabled && x.DeletedAt == null && x.IdAgent != agentId)
            .Select(x => x.IdAgent)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        var inventories = await db.AtlasAgentNetworkInventories.AsNoTracking()
            .Where(x => peerIds.Contains(x.IdAgent) && x.DeletedAt == null)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // DistinctBy keeps the first inventory per agent whose public IPv4 resolves, and the
        // inventories are not ordered. Mesh entries set no interval.
        return inventories
            .Select(x => (x.IdAgent, Ip: AtlasMeshPathTraceTaskService.ResolvePublicIpv4(x)))
            .Where(x => x.Ip is not null)
            .DistinctBy(x => x.IdAgent)
            .Select(x => new AtlasMeasurementPlanEntry
            {
                TestKey = $"{MeshTestKeyPrefix}{x.IdAgent:N}",
                ProtocolKind = AtlasProtocolKind.Icmp,
                IpVersionKind = AtlasIpVersionKind.Ipv4,
                TargetHost = x.Ip!,
                SectionKind = "mesh"
            })
            .ToList();
    }

    /// <summary>
    /// Pings toward active landmarks, at most RipeProbeLandmarksMaxPerCountryInPlan per country
    /// by priority; the key carries the landmark id that the estimator parses back.
    /// </summary>
    private async Task<IReadOnlyList<AtlasMeasurementPlanEntry>> BuildTriangulationEntriesAsync(
        AlreLioDbContext db, CancellationToken cancellationToken)
    {
        // Sorting by priority before grouping matters: grouping keeps this order inside each
        // country, so Take keeps the lowest priority values.
        var landmarks = await db.AtlasGeoReferenceTargets.AsNoTracking()
            .Where(x => x.IsActive && x.DeletedAt == null && x.Ipv4 != null)
            .OrderBy(x => x.Priority)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        // A zero or negative setting still allows one landmark per country; for example 0 gives 1
        // and 3 gives 3.
        var perCountry = Math.Max(1, atlasConfig.RipeProbeLandmarksMaxPerCountryInPlan);
        // Landmarks without a country code share the empty-string group and so share one cap.
        return landmarks
            .GroupBy(x => x.CountryCode ?? string.Empty)
            .SelectMany(g => g.Take(perCountry))
            .Select(x => new AtlasMeasurementPlanEntry
            {
                TestKey = $"{TriangulationTestKeyPrefix}{x.Id:N}",
                ProtocolKind = AtlasProtocolKind.Icmp,
                IpVersionKind = AtlasIpVersionKind.Ipv4,
                TargetHost = x.Ipv4!,
                SectionKind = "triangulation",
                TriangulationCountryCode = x.CountryCode
            })
            .ToList();
    }
}
