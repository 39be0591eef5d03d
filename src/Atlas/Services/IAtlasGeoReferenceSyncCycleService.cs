using AlreLio.Shared.Persistence;

namespace AlreLio.Atlas.Services;

public interface IAtlasGeoReferenceSyncCycleService
{
    /// <summary>
    /// Runs one RIPE anchor/probe sync cycle and returns its summary.
    /// </summary>
    Task<string> RunSyncCycleAsync(ITaskCycleProgress progress, CancellationToken cancellationToken = default);
}
