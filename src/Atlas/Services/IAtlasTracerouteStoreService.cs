using ClickHouse.Client.ADO;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasTracerouteStoreService
{
    /// <summary>
    /// Opens its own ClickHouse connection for the insert.
    /// </summary>
    Task IngestHopsAsync(
        Guid sourceAgentId,
        AtlasProbeResultItem result,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Inserts hop rows using an already-open connection (e.g. probe-result batch loop) to avoid opening
    /// a second ClickHouse connection per executed probe while the ingest connection stays open.
    /// </summary>
    Task IngestHopsAsync(
        ClickHouseConnection connection,
        Guid sourceAgentId,
        AtlasProbeResultItem result,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when no trace in this direction is newer than maxAge.
    /// </summary>
    Task<AtlasPathTraceResponse?> FindLatestTraceAsync(
        Guid sourceAgentId,
        Guid targetAgentId,
        AtlasPathDirectionKind direction,
        TimeSpan maxAge,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Searches every source and target agent pairing for the newest trace.
    /// </summary>
    Task<AtlasPathTraceResponse?> FindLatestTraceAmongAgentsAsync(
        IReadOnlyList<Guid> sourceAgents,
        IReadOnlyList<Guid> targetAgents,
        AtlasPathDirectionKind direction,
        TimeSpan maxAge,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns at most limit distinct hop IPs seen inside the window.
    /// </summary>
    Task<IReadOnlyList<string>> ListRecentHopIpsAsync(
        TimeSpan window,
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null when the id is unknown.
    /// </summary>
    Task<AtlasPathTraceResponse?> GetTraceByIdAsync(
        Guid traceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Either half of the pair may be null when that direction has no trace within maxAge.
    /// </summary>
    Task<(AtlasPathTraceResponse? Outbound, AtlasPathTraceResponse? Return)> FindLatestPairedTracesAmongAgentsAsync(
        IReadOnlyList<Guid> sourceAgents,
        IReadOnlyList<Guid> targetAgents,
        AtlasPathDirectionKind outboundDirection,
        AtlasPathDirectionKind returnDirection,
        TimeSpan maxAge,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists up to limit trace runs between the two agent groups.
    /// </summary>
    Task<IReadOnlyList<AtlasPathBetweenPopsTraceRunListItemResponse>> ListTraceRunsAmongAgentsAsync(
        IReadOnlyList<Guid> fromAgents,
        IReadOnlyList<Guid> toAgents,
        AtlasPathDirectionKind outboundDirection,
        AtlasPathDirectionKind returnDirection,
        TimeSpan maxAge,
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Distinct public hop IPv4 addresses in the given persisted traceroute traces.
    /// </summary>
    Task<IReadOnlyList<string>> ListDistinctPublicHopIpsForTraceIdsAsync(
        IReadOnlyList<Guid> traceIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Opens the pair's observation round and gives its directional path trace ids and the round id
    /// their plan entries carry.
    /// </summary>
    Task<AtlasPathTraceUpsertResponse> UpsertPathTraceAsync(
        AtlasPathTraceUpsertRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns null until both legs of the pair are stored.
    /// </summary>
    Task<AtlasPathTraceFinalization?> FinalizePathTraceWhenReadyAsync(
        Guid sourceAgentId,
        Guid targetAgentId,
        CancellationToken cancellationToken = default);
}
