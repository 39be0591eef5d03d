using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Starts and advances pop onboarding measurements: mesh triangulation if the PoP has enough
/// static RTT landmarks already, otherwise RIPE Atlas ASN→Ping→502 bootstrap (triangulation after RIPE completes).
/// </summary>
public interface IAtlasPopRipeBootstrapService
{
    /// <summary>
    /// Starts onboarding for the PoP, linked to the given triangulation task.
    /// </summary>
    Task EnsureStartedAsync(
        Guid popId,
        Guid agentId,
        Guid geoTriangulateTaskId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// maxParallel caps how many bootstraps advance in one pass; returns the number advanced.
    /// </summary>
    Task<int> TryAdvanceRunningBootstrapsAsync(
        int maxParallel,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reads the task payload to decide whether the RIPE steps are done.
    /// </summary>
    bool IsRipeWorkflowFinished(AtlasGeoTriangulateTaskPayload payload);

    Task TryAdvanceTaskAsync(
        Guid geoTriangulateTaskId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels any bootstrap still running for the PoP.
    /// </summary>
    Task CancelInFlightBootstrapForPopAsync(
        Guid popId,
        CancellationToken cancellationToken = default);
}
