/*
 * Stores and reads traceroute hops and path trace legs in ClickHouse, opening a fresh connection
 * for each public call. A leg row carries a trace id, the agent pair, a direction label and an
 * optional round id, and hop rows share the trace id. Read methods query legs newest first inside
 * an age window, then load hops for the chosen legs or count them. A return leg is stored from the
 * target agent back to the source agent, so every paired query swaps sources and targets for the
 * return direction. Round ids and trace ids are derived from hashes of the pair and round number,
 * so no stored state is needed to hand them out.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using ClickHouse.Client.ADO;
using ClickHouse.Client.ADO.Parameters;
using AlreLio.Atlas.ClickHouse;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// One agent-to-agent path trace poll: the pair, their POPs and the round the task observes.
/// </summary>
public sealed record AtlasPathTraceUpsertRequest
{
    public Guid SourceAgentId { get; init; }
    public Guid TargetAgentId { get; init; }
    public Guid? SourcePopId { get; init; }
    public Guid? TargetPopId { get; init; }
    /// <summary>
    /// UpsertPathTraceAsync treats values below 1 as round 1.
    /// </summary>
    public int ObservationRound { get; init; }
    public bool DeferRipeCorrelation { get; init; }
}

/// <summary>
/// The ids of the round's two directional path traces (source to target, target to source);
/// AgentPlatformRoundId is the round id the agents' plan entries carry for this observation round.
/// </summary>
public sealed record AtlasPathTraceUpsertResponse(
    string? FromPathTraceId,
    string? ToPathTraceId,
    Guid AgentPlatformRoundId,
    int ObservationRound);

/// <summary>
/// A finished pair: the outbound and return traces and, when both legs came from one round, that
/// round's id.
/// </summary>
public readonly record struct AtlasPathTraceFinalization(Guid PathTraceId, Guid ReturnTraceId, Guid? IdPopPairMtrCorrelation);

/// <summary>
/// Traceroute hops and path trace legs in ClickHouse (atlas_traceroute_hop, atlas_path_trace_leg).
/// </summary>
public sealed class AtlasTracerouteStoreService(string clickHouseConnectionString) : IAtlasTracerouteStoreService
{
    /// <summary>
    /// Legs older than this are not taken as the current legs of a pair.
    /// </summary>
    private static readonly TimeSpan PathTraceWindow = TimeSpan.FromHours(2);

    /// <summary>
    /// ReadLegsAsync reads these by ordinal 0 to 8, so any change to this list must be mirrored
    /// there.
    /// </summary>
    private const string LegColumns =
        "trace_id, source_agent_id, target_agent_id, direction_kind, captured_at, max_rtt_ms, status_kind, loss_percent, path_round_id";

    /// <summary>
    /// NULL uuid columns are read as Guid.Empty; an empty PathRoundId means the leg carries no
    /// round.
    /// </summary>
    private sealed record LegRow(
        Guid TraceId,
        Guid SourceAgentId,
        Guid TargetAgentId,
        string DirectionKind,
        DateTime CapturedAtUtc,
        double? MaxRttMs,
        AtlasProbeStatusKind StatusKind,
        double? LossPercent,
        Guid PathRoundId);

    /// <summary>
    /// Opens and disposes its own connection; use the other overload to insert through a connection
    /// the caller already holds.
    /// </summary>
    public async Task IngestHopsAsync(
        Guid sourceAgentId,
        AtlasProbeResultItem result,
        CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await IngestHopsAsync(conn, sourceAgentId, result, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes through the caller's connection, which stays open afterwards.
    /// </summary>
    public Task IngestHopsAsync(
        ClickHouseConnection connection,
        Guid sourceAgentId,
        AtlasProbeResultItem result,
        CancellationToken cancellationToken = default) =>
        AtlasClickHouseBulkInserter.InsertTracerouteHopsAsync(connection, sourceAgentId, result, cancellationToken);

    /// <summary>
    /// A single agent on each side, passed to the list-based search.
    /// </summary>
    public Task<AtlasPathTraceResponse?> FindLatestTraceAsync(
        Guid sourceAgentId,
        Guid targetAgentId,
        AtlasPathDirectionKind direction,
        TimeSpan maxAge,
        CancellationToken cancellationToken = default) =>
        FindLatestTraceAmongAgentsAsync([sourceAgentId], [targetAgentId], direction, maxAge, cancellationToken);

    /// <summary>
    /// The newest leg of the direction among any source and target combination inside maxAge; only
    /// that one leg's hops are loaded. Returns null when no leg matches.
    /// </summary>
    public async Task<AtlasPathTraceResponse?> FindLatestTraceAmongAgentsAsync(
        IReadOnlyList<Guid> sourceAgents,
        IReadOnlyList<Guid> targetAgents,
        AtlasPathDirectionKind direction,
        TimeSpan maxAge,
        CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        var legs = await ListLegsAsync(conn, sourceAgents, targetAgents, direction, maxAge, 1, cancellationToken)
            .ConfigureAwait(false);
        return legs.Count == 0 ? null : await BuildTraceAsync(conn, legs[0], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Distinct hop IPs seen since now minus window, the most recently seen first; a negative limit
    /// becomes 0, which returns no rows.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListRecentHopIpsAsync(
        TimeSpan window,
        int limit,
        CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT hop_ip
            FROM atlas_traceroute_hop
            WHERE timestamp >= {since:DateTime64(3, 'UTC')} AND hop_ip IS NOT NULL AND hop_ip != ''
            GROUP BY hop_ip
            ORDER BY max(timestamp) DESC
            LIMIT {limit:UInt32}
            """;
        AddParameter(cmd, "since", AtlasClickHouseTimestamps.WriteUtc(DateTime.UtcNow - window));
        AddParameter(cmd, "limit", (uint)Math.Max(0, limit));
        return await ReadStringsAsync(cmd, cancellationToken).ConfigureAwait(false);
    }

    public async Task<AtlasPathTraceResponse?> GetTraceByIdAsync(
        Guid traceId,
        CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        // No age limit; if several legs share the trace id, the newest capture is used.
        cmd.CommandText = $$"""
            SELECT {{LegColumns}}
            FROM atlas_path_trace_leg
            WHERE trace_id = {trace:UUID}
            ORDER BY captured_at DESC
            LIMIT 1
            """;
        AddParameter(cmd, "trace", traceId);
        var legs = await ReadLegsAsync(cmd, cancellationToken).ConfigureAwait(false);
        return legs.Count == 0 ? null : await BuildTraceAsync(conn, legs[0], cancellationToken).ConfigureAwait(false);
    }

    public async Task<(AtlasPathTraceResponse? Outbound, AtlasPathTraceResponse? Return)> FindLatestPairedTracesAmongAgentsAsync(
        IReadOnlyList<Guid> sourceAgents,
        IReadOnlyList<Guid> targetAgents,
        AtlasPathDirectionKind outboundDirection,
        AtlasPathDirectionKind returnDirection,
        TimeSpan maxAge,
        CancellationToken cancellationToken = default)
    {
        // The return leg is traced by the target side back toward the source side.
        var outbound = await FindLatestTraceAmongAgentsAsync(sourceAgents, targetAgents, outboundDirection, maxAge, cancellationToken)
            .ConfigureAwait(false);
        var returnPath = await FindLatestTraceAmongAgentsAsync(targetAgents, sourceAgents, returnDirection, maxAge, cancellationToken)
            .ConfigureAwait(false);
        return (outbound, returnPath);
    }

    public async Task<IReadOnlyList<AtlasPathBetweenPopsTraceRunListItemResponse>> ListTraceRunsAmongAgentsAsync(
        IReadOnlyList<Guid> fromAgents,
        IReadOnlyList<Guid> toAgents,
        AtlasPathDirectionKind outboundDirection,
        AtlasPathDirectionKind returnDirection,
        TimeSpan maxAge,
        int limit,
        CancellationToken cancellationToken = default)
    {
        // A zero or negative limit returns before a connection is opened.
        if (limit <= 0)
        {
            return [];
        }

        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Each direction reads up to 4 × limit legs, so enough runs remain after an outbound leg
        // and a return leg fold into one run; for example, limit 10 reads up to 40 legs each way.
        var outbound = await ListLegsAsync(conn, fromAgents, toAgents, outboundDirection, maxAge, limit * 4, cancellationToken)
            .ConfigureAwait(false);
        var returns = await ListLegsAsync(conn, toAgents, fromAgents, returnDirection, maxAge, limit * 4, cancellationToken)
            .ConfigureAwait(false);

        // Legs of one round form one run; a leg without a round id is a run of its own.
        var runs = outbound.Select(leg => (Leg: leg, IsOutbound: true))
            .Concat(returns.Select(leg => (Leg: leg, IsOutbound: false)))
            .GroupBy(x => x.Leg.PathRoundId == Guid.Empty ? x.Leg.TraceId : x.Leg.PathRoundId)
            .Select(group => (
                Outbound: group.Where(x => x.IsOutbound).Select(x => x.Leg).MaxBy(x => x.CapturedAtUtc),
                Return: group.Where(x => !x.IsOutbound).Select(x => x.Leg).MaxBy(x => x.CapturedAtUtc),
                CapturedAtUtc: group.Max(x => x.Leg.CapturedAtUtc)))
            .OrderByDescending(x => x.CapturedAtUtc)
            .Take(limit)
            .ToList();

        // A run can lack one side; OfType drops the null legs so only existing trace ids are
        // counted.
        var traceIds = runs.SelectMany(r => new[] { r.Outbound, r.Return }).OfType<LegRow>().Select(leg => leg.TraceId).ToList();
        var hopCounts = await CountHopsAsync(conn, traceIds, cancellationToken).ConfigureAwait(false);
        return runs.Select(r =>
            {
                // Each group came from at least one leg, so one of the two sides is always
                // present.
                var first = r.Outbound ?? r.Return!;
                return new AtlasPathBetweenPopsTraceRunListItemResponse
                {
                    SourceAgentId = r.Outbound?.SourceAgentId ?? r.Return?.TargetAgentId,
                    TargetAgentId = r.Outbound?.TargetAgentId ?? r.Return?.SourceAgentId,
                    CapturedAtUtc = r.CapturedAtUtc,
                    OutboundTraceId = r.Outbound?.TraceId,
                    ReturnTraceId = r.Return?.TraceId,
                    OutboundStatusKind = r.Outbound?.StatusKind,
                    ReturnStatusKind = r.Return?.StatusKind,
                    OutboundRttMs = r.Outbound?.MaxRttMs,
                    ReturnRttMs = r.Return?.MaxRttMs,
                    OutboundLossPercent = r.Outbound?.LossPercent,
                    ReturnLossPercent = r.Return?.LossPercent,
                    OutboundHopCount = r.Outbound is { } outboundLeg && hopCounts.TryGetValue(outboundLeg.TraceId, out var outboundHopCount) ? outboundHopCount : null,
                    ReturnHopCount = r.Return is { } returnLeg && hopCounts.TryGetValue(returnLeg.TraceId, out var returnHopCount) ? returnHopCount : null,
                    PathRoundId = first.PathRoundId == Guid.Empty ? null : first.PathRoundId,
                };
            })
            .ToList();
    }

    public async Task<IReadOnlyList<string>> ListDistinctPublicHopIpsForTraceIdsAsync(
        IReadOnlyList<Guid> traceIds,
        CancellationToken cancellationToken = default)
    {
        // An empty id list returns before any connection is opened.
        if (traceIds.Count == 0)
        {
            return [];
        }

        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT DISTINCT hop_ip
            FROM atlas_traceroute_hop
            WHERE has({traces:Array(UUID)}, trace_id) AND hop_ip IS NOT NULL
            """;
        AddParameter(cmd, "traces", traceIds.ToArray());
        var ips = await ReadStringsAsync(cmd, cancellationToken).ConfigureAwait(false);
        // DISTINCT spans all the given traces; filtering to public routable IPv4 happens here,
        // after the read.
        return ips.Where(AtlasTracerouteHopGeolocationService.IsPublicRoutableIpv4).ToList();
    }

    /// <summary>
    /// Opens the pair's observation round: the round id and the ids of its two directional path
    /// traces are fixed per pair, round number and direction, so repeated polls hand the agents the
    /// same plan entries.
    /// </summary>
    public Task<AtlasPathTraceUpsertResponse> UpsertPathTraceAsync(
        AtlasPathTraceUpsertRequest request,
        CancellationToken cancellationToken = default)
    {
        // Round 0 and round 1 both become 1 and so give the same ids.
        var round = Math.Max(1, request.ObservationRound);
        // Pure computation, with no database write: the same pair and round always yield the same
        // round id, and each trace id is the hash of the round id plus "outbound" or "return".
        var roundId = BuildPathRoundId(request.SourceAgentId, request.TargetAgentId, round);
        return Task.FromResult(new AtlasPathTraceUpsertResponse(
            DeriveGuid($"{roundId:N}:outbound").ToString(),
            DeriveGuid($"{roundId:N}:return").ToString(),
            roundId,
            round));
    }

    /// <summary>
    /// Null until both legs of the pair are stored inside the trace window.
    /// </summary>
    public async Task<AtlasPathTraceFinalization?> FinalizePathTraceWhenReadyAsync(
        Guid sourceAgentId,
        Guid targetAgentId,
        CancellationToken cancellationToken = default)
    {
        await using var conn = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // Both legs are searched only inside PathTraceWindow, so a leg older than two hours leaves
        // the pair unfinished.
        var (outbound, returnLeg) = await FindLatestLegPairAsync(conn, sourceAgentId, targetAgentId, cancellationToken)
            .ConfigureAwait(false);
        if (outbound is null || returnLeg is null)
        {
            return null;
        }

        // The round id is kept only when both legs carry the same non-empty round; legs from
        // different rounds still finalize, but without a round id.
        Guid? roundId = outbound.PathRoundId != Guid.Empty && outbound.PathRoundId == returnLeg.PathRoundId
            ? outbound.PathRoundId
            : null;
        return new AtlasPathTraceFinalization(outbound.TraceId, returnLeg.TraceId, roundId);
    }

    private async Task<(LegRow? Outbound, LegRow? Return)> FindLatestLegPairAsync(
        ClickHouseConnection conn,
        Guid sourceAgentId,
        Guid targetAgentId,
        CancellationToken cancellationToken)
    {
        // Newest outbound from source to target and newest return from target to source, each
        // chosen on its own, so the two legs may come from different rounds.
        var outbound = await ListLegsAsync(conn, [sourceAgentId], [targetAgentId], AtlasPathDirectionKind.Outbound, PathTraceWindow, 1, cancellationToken)
            .ConfigureAwait(false);
        var returns = await ListLegsAsync(conn, [targetAgentId], [sourceAgentId], AtlasPathDirectionKind.Return, PathTraceWindow, 1, cancellationToken)
            .ConfigureAwait(false);
        return (outbound.FirstOrDefault(), returns.FirstOrDefault());
    }

    private static Guid BuildPathRoundId(Guid sourceAgentId, Guid targetAgentId, int round) =>
        DeriveGuid($"{sourceAgentId:N}:{targetAgentId:N}:{round}");

    /// <summary>
    /// The first 16 bytes of the SHA-256 digest of the UTF-8 key, so equal keys always give equal
    /// Guids.
    /// </summary>
    private static Guid DeriveGuid(string key) => new(SHA256.HashData(Encoding.UTF8.GetBytes(key)).AsSpan(0, 16));

    /// <summary>
    /// The caller owns the opened connection and disposes it.
    /// </summary>
    private async Task<ClickHouseConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var conn = new ClickHouseConnection(clickHouseConnectionString);
        await conn.OpenAsync(cancellationToken).ConfigureAwait(false);
        return conn;
    }

    /// <summary>
    /// Legs are stored as "outbound" or "return", as AtlasClickHouseBulkInserter writes them.
    /// </summary>
    private static string DirectionLabel(AtlasPathDirectionKind direction) =>
        direction == AtlasPathDirectionKind.Return ? "return" : "outbound";

    private static async Task<IReadOnlyList<LegRow>> ListLegsAsync(
        ClickHouseConnection conn,
        IReadOnlyList<Guid> sourceAgents,
        IReadOnlyList<Guid> targetAgents,
        AtlasPathDirectionKind direction,
        TimeSpan maxAge,
        int limit,
        CancellationToken cancellationToken)
    {
        // An empty side returns nothing without querying.
        if (sourceAgents.Count == 0 || targetAgents.Count == 0)
        {
            return [];
        }

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = $$"""
            SELECT {{LegColumns}}
            FROM atlas_path_trace_leg
            WHERE has({sources:Array(UUID)}, source_agent_id)
              AND has({targets:Array(UUID)}, target_agent_id)
              AND direction_kind = {direction:String}
              AND captured_at >= {since:DateTime64(3, 'UTC')}
            ORDER BY captured_at DESC
            LIMIT {limit:UInt32}
            """;
        AddParameter(cmd, "sources", sourceAgents.ToArray());
        AddParameter(cmd, "targets", targetAgents.ToArray());
        AddParameter(cmd, "direction", DirectionLabel(direction));
        AddParameter(cmd, "since", AtlasClickHouseTimestamps.WriteUtc(DateTime.UtcNow - maxAge));
        // Negative limits are clamped to 0, since the placeholder is UInt32.
        AddParameter(cmd, "limit", (uint)Math.Max(0, limit));
        return await ReadLegsAsync(cmd, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<LegRow>> ReadLegsAsync(DbCommand cmd, CancellationToken cancellationToken)
    {
        var legs = new List<LegRow>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // Status labels are parsed with AtlasProbeKindLabels; NULL RTT and loss stay null.
            legs.Add(new LegRow(
                AtlasClickHouseUuid.ReadNullableGuid(reader, 0) ?? Guid.Empty,
                AtlasClickHouseUuid.ReadNullableGuid(reader, 1) ?? Guid.Empty,
                AtlasClickHouseUuid.ReadNullableGuid(reader, 2) ?? Guid.Empty,
                reader.GetString(3),
                AtlasClickHouseTimestamps.ReadDateTime64UtcColumn(reader, 4),
                reader.IsDBNull(5) ? null : reader.GetDouble(5),
                AtlasProbeKindLabels.ParseStatus(reader.GetString(6)),
                reader.IsDBNull(7) ? null : reader.GetDouble(7),
                AtlasClickHouseUuid.ReadNullableGuid(reader, 8) ?? Guid.Empty));
        }

        return legs;
    }

    /// <summary>
    /// Hops come back ordered by hop_index, and a NULL hop IP becomes an empty string; status and
    /// loss are taken from the leg, not from the hops.
    /// </summary>
    private static async Task<AtlasPathTraceResponse> BuildTraceAsync(
        ClickHouseConnection conn,
        LegRow leg,
        CancellationToken cancellationToken)
    {
        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT hop_index, hop_ip, rtt_ms, loss_percent, reverse_hostname
            FROM atlas_traceroute_hop
            WHERE trace_id = {trace:UUID}
            ORDER BY hop_index
            """;
        AddParameter(cmd, "trace", leg.TraceId);
        var hops = new List<AtlasPathHopResponse>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            hops.Add(new AtlasPathHopResponse
            {
                HopIndex = reader.GetInt32(0),
                HopIp = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                RttMs = reader.IsDBNull(2) ? null : reader.GetDouble(2),
                LossPercent = reader.IsDBNull(3) ? null : reader.GetDouble(3),
                Hostname = reader.IsDBNull(4) ? null : reader.GetString(4),
            });
        }

        return new AtlasPathTraceResponse
        {
            TraceId = leg.TraceId,
            CapturedAtUtc = leg.CapturedAtUtc,
            StatusKind = leg.StatusKind,
            LossPercent = leg.LossPercent,
            Hops = hops,
        };
    }

    /// <summary>
    /// Only traces with at least one hop row appear in the result; callers read a missing id as an
    /// unknown count.
    /// </summary>
    private static async Task<Dictionary<Guid, int>> CountHopsAsync(
        ClickHouseConnection conn,
        IReadOnlyList<Guid> traceIds,
        CancellationToken cancellationToken)
    {
        var counts = new Dictionary<Guid, int>();
        if (traceIds.Count == 0)
        {
            return counts;
        }

        await using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT trace_id, toInt32(count())
            FROM atlas_traceroute_hop
            WHERE has({traces:Array(UUID)}, trace_id)
            GROUP BY trace_id
            """;
        AddParameter(cmd, "traces", traceIds.ToArray());
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A row whose trace id reads as NULL is skipped.
            if (AtlasClickHouseUuid.ReadNullableGuid(reader, 0) is { } id)
            {
                counts[id] = reader.GetInt32(1);
            }
        }

        return counts;
    }

    private static async Task<IReadOnlyList<string>> ReadStringsAsync(DbCommand cmd, CancellationToken cancellationToken)
    {
        var values = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // NULL values are skipped, so the result can be shorter than the number of rows read.
            if (!reader.IsDBNull(0))
            {
                values.Add(reader.GetString(0));
            }
        }

        return values;
    }

    /// <summary>
    /// The name must match a {name:Type} placeholder in the command text.
    /// </summary>
    private static void AddParameter(DbCommand cmd, string name, object value) =>
        cmd.Parameters.Add(new ClickHouseDbParameter { ParameterName = name, Value = value });
}
