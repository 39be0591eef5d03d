/*
 * Executes pending POP pair hop geo reset tasks, polling every two seconds on a dedicated thread.
 * After the licence gate allows a pass, it resolves IAtlasPopPairHopGeoResetService from a fresh
 * scope. It then executes pending tasks one at a time until none is left or shutdown begins. The
 * work runs directly, outside a tracked cycle.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasPopPairHopGeoResetTaskWorker : DedicatedThreadWorker
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasPopPairHopGeoResetTaskWorker> _logger;

    public AtlasPopPairHopGeoResetTaskWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasPopPairHopGeoResetTaskWorker> logger)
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

                var svc = scope.ServiceProvider.GetRequiredService<IAtlasPopPairHopGeoResetService>();
                var executed = true;
                // The loop runs while TryExecuteNextPendingTask returns true. Three pending tasks
                // take three true calls and then one false call, after which the pass ends. A
                // thrown exception ends the whole drain, and any remaining tasks wait for the next
                // pass.
                while (executed && !stoppingToken.IsCancellationRequested)
                    executed = svc.TryExecuteNextPendingTask(stoppingToken);
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Atlas POP pair hop geo reset task worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, PollInterval);
        }
    }
}
