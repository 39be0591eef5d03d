/*
 * Passes each probe result batch straight to the ingestion service and returns that service's
 * task, with no queue in between, so the caller awaits the actual ingestion and sees its
 * exceptions.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Api.Atlas;

namespace AlreLio.Atlas.Ingestion;

/// <summary>Default buffer: forwards immediately to ingestion service (tests / no background queue).</summary>
public sealed class DirectAtlasProbeIngestionBuffer : IAtlasProbeIngestionBuffer
{
    private readonly IAtlasProbeResultIngestionService _ingestion;

    public DirectAtlasProbeIngestionBuffer(IAtlasProbeResultIngestionService ingestion)
    {
        _ingestion = ingestion;
    }

    public Task EnqueueAsync(Guid sourceAgentId, AtlasProbeResultBatchRequest batch, CancellationToken cancellationToken = default) =>
        _ingestion.IngestBatchAsync(sourceAgentId, batch, cancellationToken);
}
