using AlreLio.Api.Licensing;
using AlreLio.Persistence;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Dedicated background drain for launched DNS record change-set tasks.</summary>
public sealed class DNSRecordChangeSetWorker(
    IHostEnvironment environment,
    IDNSRecordChangeSetService changeSets,
    IAlreLioLicenseChecker licenseChecker,
    ILogger<DNSRecordChangeSetWorker> logger) : DedicatedThreadWorker
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    protected override ILogger WorkerLogger => logger;

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        // As in DNSZoneApplyWorker, the Testing environment gets no drain loop.
        if (environment.IsEnvironment("Testing"))
            return;

        logger.LogInformation("DNSRecordChangeSetWorker started.");
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // Pending tasks are run back to back; the wait comes only when none is left.
                    if (LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, stoppingToken)
                        && changeSets.TryExecuteNextPendingTask(stoppingToken))
                        continue;
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "DNSRecordChangeSetWorker task failed.");
                }

                WorkerThreadDelay.Wait(stoppingToken, PollInterval);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
