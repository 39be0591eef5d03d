/*
 * Every six hours, opens a DI scope and checks the Atlas gate. When the gate allows it, the loop
 * runs geo reference discovery from recent hops via IAtlasGeoReferenceDiscoveryService, using the
 * progress-reporting tracked-cycle helper under the name atlas.geo_reference.discover. The async
 * service call is wrapped in a lambda that receives the helper's progress reporter and
 * cancellation token. Exceptions outside shutdown are logged as a warning, and the loop carries on
 * after the six-hour wait.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasGeoReferenceDiscoveryWorker : DedicatedThreadWorker
{
    /// <summary>
    /// Fixed at six hours in code; unlike the self-healing and sync workers, this interval is not
    /// taken from AtlasConfig.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromHours(6);

    private readonly IServiceScopeFactory _scopeFactory;

    private readonly ILogger<AtlasGeoReferenceDiscoveryWorker> _logger;

    public AtlasGeoReferenceDiscoveryWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasGeoReferenceDiscoveryWorker> logger)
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
                    continue;
                }

                AtlasWorkerPatterns.RunTrackedCycleWithProgress(
                    scope,
                    "atlas.geo_reference.discover",
                    nameof(AtlasGeoReferenceDiscoveryWorker),
                    _logger,
                    stoppingToken,
                    async (progress, ct) => await scope.ServiceProvider
                            .GetRequiredService<IAtlasGeoReferenceDiscoveryService>()
                            .DiscoverFromRecentHopsAsync(progress, ct)
                            .ConfigureAwait(false));
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("Atlas geo reference discovery worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, Interval);
        }
    }
}
