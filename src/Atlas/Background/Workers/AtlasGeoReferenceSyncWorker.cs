/*
 * Runs the geo reference sync cycle on an interval taken from AtlasConfig. Each iteration opens a
 * DI scope, checks the Atlas gate and, when allowed, awaits
 * IAtlasGeoReferenceSyncCycleService.RunSyncCycleAsync through the progress-reporting
 * tracked-cycle helper under the name atlas.geo_reference.sync. Failures outside shutdown are
 * logged as a warning, and the iteration then waits the interval before repeating.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasGeoReferenceSyncWorker : DedicatedThreadWorker
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AtlasConfig _atlasConfig;
    private readonly ILogger<AtlasGeoReferenceSyncWorker> _logger;

    public AtlasGeoReferenceSyncWorker(
        IServiceScopeFactory scopeFactory,
        AtlasConfig atlasConfig,
        ILogger<AtlasGeoReferenceSyncWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _atlasConfig = atlasConfig;
        _logger = logger;
    }

    protected override ILogger WorkerLogger => _logger;

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            // The interval is recomputed at the top of every iteration, so a changed
            // RipeProbeLandmarkSyncIntervalHours on the held AtlasConfig is used from the next
            // cycle on. Math.Max keeps it at least one hour: 0 gives 1 hour and 12 gives 12 hours.
            // It sits outside the try so that both the blocked-gate wait and the final wait can
            // use it.
            var interval = TimeSpan.FromHours(Math.Max(1, _atlasConfig.RipeProbeLandmarkSyncIntervalHours));
            try
            {
                using var scope = _scopeFactory.CreateScope();
                if (!AtlasWorkerPatterns.IsAtlasWorkAllowedInScope(scope, stoppingToken))
                {
                    WorkerThreadDelay.Wait(stoppingToken, interval);
                    continue;
                }

                AtlasWorkerPatterns.RunTrackedCycleWithProgress(
                    scope,
                    "atlas.geo_reference.sync",
                    nameof(AtlasGeoReferenceSyncWorker),
                    _logger,
                    stoppingToken,
                    async (progress, ct) => await scope.ServiceProvider
                        .GetRequiredService<IAtlasGeoReferenceSyncCycleService>()
                        .RunSyncCycleAsync(progress, ct)
                        .ConfigureAwait(false));
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("Atlas geo reference sync worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, interval);
        }
    }
}
