/*
 * Processes pending RIPE incremental measurements on a dedicated thread, polling every five
 * seconds. Each pass opens a DI scope and checks the licence gate. If allowed, it resolves
 * IAtlasRipeIncrementalMeasurementService and calls ProcessPendingMeasurements once. The pass logs
 * the returned count only when something was processed. It does not use a tracked cycle or a drain
 * loop: one call is made per pass.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasRipeIncrementalMeasurementWorker : DedicatedThreadWorker
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasRipeIncrementalMeasurementWorker> _logger;

    public AtlasRipeIncrementalMeasurementWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasRipeIncrementalMeasurementWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
    }

    protected override ILogger WorkerLogger => _logger;

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                if (!AtlasWorkerPatterns.IsAtlasWorkAllowedInScope(scope, stoppingToken))
                {
                    WorkerThreadDelay.Wait(stoppingToken, PollInterval);
                    continue;
                }

                var service = scope.ServiceProvider.GetRequiredService<IAtlasRipeIncrementalMeasurementService>();
                // The call returns the number of measurements handled in this pass. Whatever is
                // left over waits for the next pass, five seconds later.
                var processed = service.ProcessPendingMeasurements(stoppingToken);
                // A count of zero is not logged, so idle polls every five seconds produce no log
                // entries. A count of 4, for example, is logged as "processed 4 measurement(s)".
                if (processed > 0)
                    _logger.LogInformation(
                        "Atlas RIPE incremental measurement worker processed {Count} measurement(s).",
                        processed);
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Atlas RIPE incremental measurement worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, PollInterval);
        }
    }
}
