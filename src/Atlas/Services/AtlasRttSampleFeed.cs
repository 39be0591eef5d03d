/*
 * Prepares stored RTT sample rows for the sample feed API. AtlasRttSampleFeedFilters canonicalizes
 * query filter values and rejects unknown kinds with ArgumentException. AtlasRttSampleFeedMapping
 * turns one row into a list item response. It resolves target address, test key, protocol,
 * ingestion kind and observer label from whichever row fields are set, using id-to-name and
 * optional id-to-IPv4 dictionaries supplied by the caller.
 */
using AlreLio.Atlas.ClickHouse;
using AlreLio.Atlas.Ripe;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

public static class AtlasRttSampleFeedFilters
{
    /// <summary>
    /// Returns null for blank input, otherwise the trimmed value cut to its first 64 characters.
    /// </summary>
    public static string? NormalizeTargetIp(string? targetIp)
    {
        if (string.IsNullOrWhiteSpace(targetIp))
        {
            return null;
        }

        var trimmed = targetIp.Trim();
        return trimmed.Length > 64 ? trimmed[..64] : trimmed;
    }

    /// <summary>
    /// Matches case-insensitively after trimming and returns the lowercase form; blank input gives
    /// null, meaning no filter, and any other value throws.
    /// </summary>
    public static string? NormalizeProbeSourceKind(string? probeSourceKind)
        => string.IsNullOrWhiteSpace(probeSourceKind)
            ? null
            : probeSourceKind.Trim().ToLowerInvariant() switch
            {
                "mesh" => "mesh",
                "ripe" => "ripe",
                _ => throw new ArgumentException("probeSourceKind must be mesh or ripe.", nameof(probeSourceKind))
            };

    public static string? NormalizeTargetKind(string? targetKind)
        => string.IsNullOrWhiteSpace(targetKind)
            ? null
            : targetKind.Trim().ToLowerInvariant() switch
            {
                "pop" => "pop",
                "agent" => "agent",
                "traceroute_hop" => "traceroute_hop",
                _ => throw new ArgumentException("targetKind must be pop, agent, or traceroute_hop.", nameof(targetKind))
            };
}

public static class AtlasRttSampleFeedMapping
{
    /// <summary>
    /// Precedence: the row's own trimmed target IP, then the IPv4 of its landmark when a lookup is
    /// given, then nothing for rows with a non-empty agent id, then whatever follows a
    /// hop_refinement: test key prefix.
    /// </summary>
    public static string? ResolveTargetIp(
        AtlasTriangulationRttSampleListItem row,
        IReadOnlyDictionary<Guid, string>? landmarkIpv4ById = null)
    {
        if (!string.IsNullOrWhiteSpace(row.TargetIp))
        {
            return row.TargetIp.Trim();
        }

        if (row.LandmarkId is { } landmarkId && landmarkIpv4ById is not null &&
            landmarkIpv4ById.TryGetValue(landmarkId, out var landmarkIp) &&
            !string.IsNullOrWhiteSpace(landmarkIp))
        {
            return landmarkIp.Trim();
        }

        // Agent targets get no address, even when a hop-refinement key is present.
        if (row.IdAgent is { } agentId && agentId != Guid.Empty)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(row.TestKey) &&
            row.TestKey.StartsWith("hop_refinement:", StringComparison.Ordinal))
        {
            return row.TestKey["hop_refinement:".Length..];
        }

        return null;
    }

    /// <summary>
    /// Falls back to the target kind alone, or the target kind, a colon and the row's raw target IP
    /// when one is set.
    /// </summary>
    public static string ResolveDisplayTestKey(AtlasTriangulationRttSampleListItem row)
    {
        if (!string.IsNullOrWhiteSpace(row.TestKey))
        {
            return row.TestKey;
        }

        return string.IsNullOrWhiteSpace(row.TargetIp)
            ? row.TargetKind
            : $"{row.TargetKind}:{row.TargetIp}";
    }

    public static AtlasProtocolKind ResolveProtocolKind(AtlasTriangulationRttSampleListItem row)
    {
        if (!string.IsNullOrWhiteSpace(row.ProtocolKind))
        {
            return AtlasProbeKindLabels.ParseProtocol(row.ProtocolKind);
        }

        // Both branches yield Icmp, so a missing protocol always maps to Icmp.
        return row.ProbeSourceKind == AtlasRttSampleKind.Ripe
            ? AtlasProtocolKind.Icmp
            : AtlasProtocolKind.Icmp;
    }

    public static string ResolveIngestionKind(AtlasTriangulationRttSampleListItem row)
        => AtlasRttSampleKind.ToIngestionKind(row);

    public static AtlasProbeResultListItemResponse ToListItemResponse(
        AtlasTriangulationRttSampleListItem row,
        IReadOnlyDictionary<Guid, string> agentNamesById,
        IReadOnlyDictionary<Guid, string> landmarkNamesById,
        IReadOnlyDictionary<Guid, string>? landmarkIpv4ById = null)
    {
        // Resolved once and reused for both TargetHost and TargetIp.
        var targetIp = ResolveTargetIp(row, landmarkIpv4ById);

        // The IP version is fixed to IPv4 and loss is left null; agent names come from the
        // dictionary and are null when an id is missing or unknown.
        return new AtlasProbeResultListItemResponse
        {
            TimestampUtc = AtlasClickHouseTimestamps.FormatIsoUtcZ(row.TimestampUtc),
            TestKey = ResolveDisplayTestKey(row),
            ProtocolKind = ResolveProtocolKind(row),
            IpVersionKind = AtlasIpVersionKind.Ipv4,
            StatusKind = AtlasProbeKindLabels.ParseStatus(row.StatusKind),
            TargetHost = targetIp,
            TargetIp = targetIp,
            TargetAgentId = row.IdAgent,
            TargetAgentName = ResolveAgentName(agentNamesById, row.IdAgent),
            RttMs = row.RttMs,
            LossPercent = null,
            SourceAgentId = row.SourceAgentId,
            SourceAgentName = ResolveAgentName(agentNamesById, row.SourceAgentId),
            ProbeSourceKind = row.ProbeSourceKind,
            ObserverLabel = ResolveObserverLabel(row, agentNamesById, landmarkNamesById),
            IngestionKind = ResolveIngestionKind(row)
        };
    }

    /// <summary>
    /// Order: landmark name, or Landmark plus the id as 32 hex digits if unnamed; then the fixed
    /// RIPE Atlas label for RIPE rows; then the source agent's name, then its bare id, and finally
    /// Mesh agent when no source agent id exists.
    /// </summary>
    public static string ResolveObserverLabel(
        AtlasTriangulationRttSampleListItem row,
        IReadOnlyDictionary<Guid, string> agentNamesById,
        IReadOnlyDictionary<Guid, string> landmarkNamesById)
    {
        if (row.LandmarkId is { } landmarkId)
        {
            return landmarkNamesById.TryGetValue(landmarkId, out var name) ? name : $"Landmark {landmarkId:N}";
        }

        if (string.Equals(row.ProbeSourceKind, AtlasRttSampleKind.Ripe, StringComparison.Ordinal))
        {
            return "RIPE Atlas";
        }

        var fromAgents = ResolveAgentName(agentNamesById, row.SourceAgentId);
        if (!string.IsNullOrWhiteSpace(fromAgents))
        {
            return fromAgents;
        }

        return row.SourceAgentId?.ToString("N") ?? "Mesh agent";
    }

    /// <summary>
    /// Null for a null id or one absent from the dictionary.
    /// </summary>
    private static string? ResolveAgentName(IReadOnlyDictionary<Guid, string> agentNamesById, Guid? agentId)
        => agentId is { } id && agentNamesById.TryGetValue(id, out var name) ? name : null;
}
