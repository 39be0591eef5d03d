using AlreLio.Api.Licensing;
using AlreLio.Persistence;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Periodic AXFR poll of every Bind/Rfc2136 zone link, one tracked "dns.axfr.poll" task per cycle.</summary>
public sealed class DNSZoneTransferService(
    IServiceProvider services,
    IHostEnvironment environment,
    IDNSZoneTransferCycleService cycle,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<DNSZoneTransferService> logger) : DedicatedThreadWorker
{
    private const int IntervalSeconds = 300;

    protected override ILogger WorkerLogger => logger;

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        if (environment.IsEnvironment("Testing"))
            return;

        logger.LogInformation("DNSZoneTransferService started.");
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, stoppingToken))
                        BackgroundWorkerCycleTracker.Run(services, AlreLioTaskTypes.DNSAxfrPoll, nameof(DNSZoneTransferService),
                            logger, stoppingToken, ct => cycle.RunCycle(IntervalSeconds, ct));
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "DNSZoneTransferService cycle failed.");
                }

                WorkerThreadDelay.Wait(stoppingToken, TimeSpan.FromSeconds(IntervalSeconds));
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
