using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Ingestion;

/// <summary>
/// Accepts an agent's probe-result batch for ingestion.
/// </summary>
public interface IAtlasProbeIngestionBuffer
{
    Task EnqueueAsync(Guid sourceAgentId, AtlasProbeResultBatchRequest batch, CancellationToken cancellationToken = default);
}
