/*
 * Three steps of RIPE hop geolocation work, each returning an int: enqueue pending hops, process
 * active measurements, and resume polling.
 */
namespace AlreLio.Atlas.Services;

public interface IAtlasRipeHopGeolocationOrchestrator
{
    Task<int> EnqueuePendingHopMeasurementsAsync(CancellationToken cancellationToken = default);
    Task<int> ProcessActiveMeasurementsAsync(CancellationToken cancellationToken = default);
    Task<int> ResumePollingHopGeoMeasurementsAsync(CancellationToken cancellationToken = default);
}
