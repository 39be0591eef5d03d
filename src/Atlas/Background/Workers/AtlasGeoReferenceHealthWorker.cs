/*
 * Runs the geo reference health check once an hour. Each iteration opens a DI scope, checks the
 * Atlas gate and, when allowed, calls IAtlasGeoReferenceHealthService.RunHealthCheck synchronously
 * inside the tracked-cycle helper under the name atlas.geo_reference.health. A blocked gate waits
 * the same hour and skips the bottom wait, so every iteration sleeps exactly once.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasGeoReferenceHealthWorker : DedicatedThreadWorker
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly IServiceScopeFactory _scopeFactory;

    private readonly ILogger<AtlasGeoReferenceHealthWorker> _logger;

    public AtlasGeoReferenceHealthWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasGeoReferenceHealthWorker> logger)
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
                    WorkerThreadDelay.Wait(stoppingToken, Interval);
                    continue;
                }

                // The lambda hands the helper's token ct to the service rather than stoppingToken,
                // and resolves the service from this iteration's scope.
                AtlasWorkerPatterns.RunTrackedCycle(
                    scope,
                    "atlas.geo_reference.health",
                    nameof(AtlasGeoReferenceHealthWorker),
                    _logger,
                    stoppingToken,
                    ct => scope.ServiceProvider.GetRequiredService<IAtlasGeoReferenceHealthService>().RunHealthCheck(ct));
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                // Catching stops once cancellation is requested, so a failure during shutdown
                // propagates out of RunLoop.
                _logger.LogWarning("Atlas geo reference health worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, Interval);
        }
    }
}
