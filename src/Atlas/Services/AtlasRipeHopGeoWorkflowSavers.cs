using AlreLio.Atlas.Ripe;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Persists the samples merged so far in a phased hop-geo run; msmId is the phase's measurement.
/// </summary>
internal delegate Task AtlasRipeHopGeoWorkflowPhaseSampleSaver(
    IReadOnlyList<RipeAtlasProbePingSample> mergedSamples,
    int? msmId,
    CancellationToken cancellationToken);

/// <summary>
/// Persists the crash-safe resume state after each phase change.
/// </summary>
internal delegate Task AtlasRipeHopGeoWorkflowProgressSaver(
    AtlasRipeHopGeoWorkflowResume resume,
    CancellationToken cancellationToken);
