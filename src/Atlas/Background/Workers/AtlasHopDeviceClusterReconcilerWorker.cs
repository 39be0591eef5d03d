/*
 * Reconciles hop device clusters every fifteen minutes. Each iteration opens a DI scope, checks
 * the Atlas gate and, when allowed, awaits
 * IAtlasHopDeviceClusterReconcileCycleService.RunReconcileCycleAsync through the
 * progress-reporting tracked-cycle helper under the name atlas.hop.device_cluster.reconcile. A
 * blocked gate waits the same interval and skips the bottom wait. Failures outside shutdown are
 * logged as a warning.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasHopDeviceClusterReconcilerWorker : DedicatedThreadWorker
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Passed as the batch-size argument of every reconcile cycle call; it is fixed in code, not
    /// taken from configuration.
    /// </summary>
    private const int BatchSize = 50;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasHopDeviceClusterReconcilerWorker> _logger;

    public AtlasHopDeviceClusterReconcilerWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasHopDeviceClusterReconcilerWorker> logger)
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

                AtlasWorkerPatterns.RunTrackedCycleWithProgress(
                    scope,
                    "atlas.hop.device_cluster.reconcile",
                    nameof(AtlasHopDeviceClusterReconcilerWorker),
                    _logger,
                    stoppingToken,
                    async (progress, ct) => await scope.ServiceProvider
                            .GetRequiredService<IAtlasHopDeviceClusterReconcileCycleService>()
                            .RunReconcileCycleAsync(progress, BatchSize, ct)
                            .ConfigureAwait(false));
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                // Catching stops once cancellation is requested, so a failure during shutdown
                // propagates out of RunLoop instead of being logged.
                _logger.LogWarning("Atlas hop device cluster reconciler worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, Interval);
        }
    }
}
