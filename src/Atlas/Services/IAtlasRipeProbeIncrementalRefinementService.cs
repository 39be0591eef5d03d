/*
 * Queues measurements for a given list of newly found RIPE probes and returns an int; the async
 * and sync forms share the same parameters.
 */
namespace AlreLio.Atlas.Services;

public interface IAtlasRipeProbeIncrementalRefinementService
{
    Task<int> EnqueueMeasurementsForNewProbesAsync(
        IReadOnlyList<AtlasRipeProbeLandmarkNewProbe> newProbes,
        CancellationToken cancellationToken = default);

    int EnqueueMeasurementsForNewProbes(
        IReadOnlyList<AtlasRipeProbeLandmarkNewProbe> newProbes,
        CancellationToken cancellationToken = default);
}
