/*
 * Runs a polling loop on its own thread that asks the apply batch service to process pending zone
 * apply operations, each round gated on the license checker. It does nothing in the Testing
 * environment, waits a configurable interval between rounds, logs and survives batch failures, and
 * exits quietly once the stopping token is cancelled.
 */
using AlreLio.Api.Licensing;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>Dedicated background drain for pending zone apply operations.</summary>
public sealed class DNSZoneApplyWorker : DedicatedThreadWorker
{
    private readonly IHostEnvironment environment;
    private readonly IDNSZoneApplyBatchService applyBatch;
    private readonly IAlreLioLicenseChecker licenseChecker;
    private readonly ILogger<DNSZoneApplyWorker> logger;

    public DNSZoneApplyWorker(
        IHostEnvironment environment,
        IDNSZoneApplyBatchService applyBatch,
        IAlreLioLicenseChecker licenseChecker,
        ILogger<DNSZoneApplyWorker> logger)
    {
        this.environment = environment;
        this.applyBatch = applyBatch;
        this.licenseChecker = licenseChecker;
        this.logger = logger;
    }

    protected override ILogger WorkerLogger => logger;

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        if (environment.IsEnvironment("Testing"))
        {
            return;
        }

        logger.LogInformation("DNSZoneApplyWorker started.");
        // Poll seconds come from DNS_ZONE_APPLY_POLL_SECONDS when it parses as a positive integer;
        // unset, "0" or "abc" all give 5 seconds.
        var pollInterval = TimeSpan.FromSeconds(
            int.TryParse(Environment.GetEnvironmentVariable("DNS_ZONE_APPLY_POLL_SECONDS"), out var sec) && sec > 0 ? sec : 5);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // When DNS work is not allowed, the round waits one interval and skips the
                    // batch, leaving pending operations untouched.
                    if (!LicenseWorkerGate.IsDNSWorkAllowed(licenseChecker, stoppingToken))
                    {
                        WorkerThreadDelay.Wait(stoppingToken, pollInterval);
                        continue;
                    }

                    applyBatch.ProcessPendingBatch(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Shutdown cancellation is rethrown so the outer handler ends the loop; any
                    // other exception is logged and the next round still runs after the delay.
                    throw;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "DNSZoneApplyWorker batch failed.");
                }

                WorkerThreadDelay.Wait(stoppingToken, pollInterval);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
