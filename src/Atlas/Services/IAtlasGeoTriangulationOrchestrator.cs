/*
 * Contract for running one geo triangulation task by its task id.
 */
namespace AlreLio.Atlas.Services;

public interface IAtlasGeoTriangulationOrchestrator
{
    Task ExecuteAsync(Guid taskId, CancellationToken cancellationToken = default);
}
