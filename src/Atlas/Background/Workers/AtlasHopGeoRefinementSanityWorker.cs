/*
 * Runs the hop geo refinement sanity recovery on a dedicated thread, at an interval set in
 * AtlasConfig. Each pass opens a fresh DI scope and asks the licence gate whether Atlas work may
 * run. If it may, the pass resolves IAtlasHopGeoRefinementSanityService from that scope and calls
 * RunScheduledRecovery inside a tracked cycle named "atlas.hop.refinement.sanity". Both the gated
 * path and the normal path then wait one interval before the next pass.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasHopGeoRefinementSanityWorker : DedicatedThreadWorker
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AtlasConfig _atlasConfig;
    private readonly ILogger<AtlasHopGeoRefinementSanityWorker> _logger;

    public AtlasHopGeoRefinementSanityWorker(
        IServiceScopeFactory scopeFactory,
        AtlasConfig atlasConfig,
        ILogger<AtlasHopGeoRefinementSanityWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _atlasConfig = atlasConfig;
        _logger = logger;
    }

    protected override ILogger WorkerLogger => _logger;

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        // The setting is read once before the loop, so a later change does not affect a running
        // thread. Math.Max keeps the interval at one minute or more: a setting of 0 or -5 gives
        // one minute, and 30 gives thirty minutes.
        var interval = TimeSpan.FromMinutes(Math.Max(1, _atlasConfig.HopGeoRefinementSanityIntervalMinutes));
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Each pass gets its own scope, so scoped services resolved below last only for
                // that pass. The using declaration disposes the scope when the try block ends, and
                // this includes the continue path.
                using var scope = _scopeFactory.CreateScope();
                if (!AtlasWorkerPatterns.IsAtlasWorkAllowedInScope(scope, stoppingToken))
                {
                    WorkerThreadDelay.Wait(stoppingToken, interval);
                    continue;
                }

                AtlasWorkerPatterns.RunTrackedCycle(
                    scope,
                    "atlas.hop.refinement.sanity",
                    nameof(AtlasHopGeoRefinementSanityWorker),
                    _logger,
                    stoppingToken,
                    ct => scope.ServiceProvider.GetRequiredService<IAtlasHopGeoRefinementSanityService>()
                        .RunScheduledRecovery(ct));
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                // Because of the filter, exceptions raised once cancellation is requested escape
                // RunLoop. Any other failure becomes this warning, and the loop goes on to the
                // normal wait.
                _logger.LogWarning(
                    "Atlas hop geo refinement sanity worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, interval);
        }
    }
}
