using AlreLio.Shared.Persistence;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Syncs the full connected RIPE Atlas probe catalog to atlas_ripe_probe_landmark for triangulation.
/// </summary>
public interface IAtlasRipeProbeLandmarkSyncService
{
    /// <summary>
    /// Overloads are the plain async, progress-reporting and blocking forms.
    /// </summary>
    Task<AtlasRipeProbeLandmarkSyncResult> SyncProbeLandmarksAsync(
        CancellationToken cancellationToken = default);
    Task<AtlasRipeProbeLandmarkSyncResult> SyncProbeLandmarksAsync(
        ITaskCycleProgress progress,
        CancellationToken cancellationToken = default);
    AtlasRipeProbeLandmarkSyncResult SyncProbeLandmarks(CancellationToken cancellationToken = default);
}
