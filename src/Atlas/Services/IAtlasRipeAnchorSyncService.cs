/*
 * Syncs RIPE anchors and returns an int, with an overload that reports progress and a synchronous
 * form.
 */
using AlreLio.Shared.Persistence;

namespace AlreLio.Atlas.Services;

public interface IAtlasRipeAnchorSyncService
{
    Task<int> SyncAnchorsAsync(CancellationToken cancellationToken = default);
    Task<int> SyncAnchorsAsync(
        ITaskCycleProgress progress,
        CancellationToken cancellationToken = default);
    int SyncAnchors(CancellationToken cancellationToken = default);
}
