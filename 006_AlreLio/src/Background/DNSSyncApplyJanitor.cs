using AlreLio.Api.Licensing;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Periodically marks sync-apply tickets left in Accepted as FailedOrphan.</summary>
public sealed class DNSSyncApplyJanitor(
    IHostEnvironment environment,
    IDNSSyncApplyOrphanJanitorService janitor,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<DNSSyncApplyJanitor> logger) : DedicatedThreadWorker
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan OrphanThreshold = TimeSpan.FromMinutes(15);

    protected override ILogger WorkerLogger => logger;

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        if (environment.IsEnvironment("Testing"))
            return;

        logger.LogInformation("DNSSyncApplyJanitor started.");
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, stoppingToken))
                        janitor.RunOnce(OrphanThreshold, stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "DNSSyncApplyJanitor pass failed.");
                }

                WorkerThreadDelay.Wait(stoppingToken, Interval);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
