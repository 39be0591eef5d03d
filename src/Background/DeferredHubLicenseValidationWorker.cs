using AlreLio.Persistence;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>
/// Always-on worker: once a minute asks the revalidation runner for a scheduled tick, which
/// revalidates the hub bindings when one is due. The startup revalidation runs before this worker
/// starts, so the first tick waits one interval.
/// </summary>
public sealed class DeferredHubLicenseValidationWorker(
    IHubLicenseRevalidationTaskRunner runner,
    ILogger<DeferredHubLicenseValidationWorker> logger) : DedicatedThreadWorker
{
    private static readonly TimeSpan TickInterval = TimeSpan.FromMinutes(1);

    protected override ILogger WorkerLogger => logger;

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            WorkerThreadDelay.Wait(stoppingToken, TickInterval);
            try
            {
                runner.RunScheduledTick(stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A failed tick is retried on the next one.
                logger.LogWarning(ex, "Scheduled hub licence revalidation failed.");
            }
        }
    }
}
