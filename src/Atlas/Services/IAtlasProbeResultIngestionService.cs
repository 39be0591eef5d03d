/*
 * Ingests probe result batches per source agent and reads recent results back, either as a count
 * over a time window or as a limited list.
 */
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Services;

public interface IAtlasProbeResultIngestionService
{
    Task IngestBatchAsync(
        Guid sourceAgentId,
        AtlasProbeResultBatchRequest batch,
        CancellationToken cancellationToken = default);

    Task<int> CountRecentAsync(
        TimeSpan window,
        bool excludeInternalTestRows = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The optional filters are source agent, target IP and the exclusion of internal test rows,
    /// and all are off by default.
    /// </summary>
    Task<IReadOnlyList<AtlasProbeResultItem>> ListRecentAsync(
        int limit,
        Guid? sourceAgentId = null,
        bool excludeInternalTestRows = false,
        string? targetIp = null,
        CancellationToken cancellationToken = default);
}
