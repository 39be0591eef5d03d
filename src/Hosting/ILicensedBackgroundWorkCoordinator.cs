namespace AlreLio.Hosting;

/// <summary>
/// Applies license-driven start/stop decisions for worker loops registered in
/// <see cref="ILicensedBackgroundWorkRegistry"/>.
/// </summary>
public interface ILicensedBackgroundWorkCoordinator
{
    /// <summary>
    /// Workers started here take the host stopping token for cancellation.
    /// </summary>
    void ApplyLicensedWorkerState(CancellationToken hostStoppingToken);

    /// <summary>
    /// Stops every licensed worker, whatever the licence state.
    /// </summary>
    void StopAllLicensedWorkers();
}
