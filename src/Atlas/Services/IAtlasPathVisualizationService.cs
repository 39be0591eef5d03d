using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasPathVisualizationService
{
    /// <summary>
    /// Lists the agents that can be picked in the path view.
    /// </summary>
    Task<IReadOnlyList<AtlasPathAgentResponse>> ListPathAgentsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Resolves the newest outbound and return traces among agents in each PoP and concatenates them (for
    /// half-routed shared-IP groups such as Cloudflare).
    /// </summary>
    Task<AtlasPathBetweenResponse?> GetPathBetweenAsync(
        Guid fromAgentId,
        Guid toAgentId,
        TimeSpan? maxAge,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Optional trace ids select specific runs instead of the newest ones.
    /// </summary>
    Task<AtlasPathBetweenPopsResponse?> GetPathBetweenPopsAsync(
        Guid fromPopId,
        Guid toPopId,
        TimeSpan? maxAge,
        Guid? outboundTraceId = null,
        Guid? returnTraceId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// limit is optional and caps how many runs are returned.
    /// </summary>
    Task<IReadOnlyList<AtlasPathBetweenPopsTraceRunListItemResponse>> ListPathTraceRunsBetweenPopsAsync(
        Guid fromPopId,
        Guid toPopId,
        TimeSpan? maxAge,
        int? limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Schedules an agent-to-agent trace.
    /// </summary>
    Task ScheduleTraceAsync(Guid fromAgentId, Guid toAgentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Legacy manual/AI ad-hoc trace launcher. Disabled for agent-status work per operator direction.
    /// </summary>
    Task SchedulePopTraceAsync(Guid fromPopId, Guid toPopId, CancellationToken cancellationToken = default);
}
