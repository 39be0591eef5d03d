using AlreLio.Shared.Persistence;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Starts RIPE Atlas measurements for agents newly adapted to a 502-byte ping ASN client.
/// </summary>
public interface IAtlasRipeIncrementalMeasurementService
{
    /// <summary>
    /// Returns how many measurements were started.
    /// </summary>
    Task<int> ProcessPendingMeasurementsAsync(CancellationToken cancellationToken = default);

    int ProcessPendingMeasurements(CancellationToken cancellationToken = default);
}
