/*
 * Executes pending POP pair hop RIPE correlation tasks on a dedicated thread with a two-second
 * poll. Each pass creates a DI scope and checks the licence gate. If allowed, it repeatedly calls
 * IAtlasPopPairHopRipeCorrelationService.TryExecuteNextPendingTask until the call returns false.
 * This drain runs without a tracked cycle, and an exception from any task is logged once for the
 * whole pass.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasPopPairHopRipeCorrelationTaskWorker : DedicatedThreadWorker
{
    /// <summary>
    /// The short poll keeps the delay from a task being queued to it being picked up at about two
    /// seconds, provided the previous drain has finished.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasPopPairHopRipeCorrelationTaskWorker> _logger;

    public AtlasPopPairHopRipeCorrelationTaskWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasPopPairHopRipeCorrelationTaskWorker> logger)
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

                var svc = scope.ServiceProvider.GetRequiredService<IAtlasPopPairHopRipeCorrelationService>();
                var executed = true;
                // The cancellation check runs before each call. A shutdown request therefore stops
                // the drain between tasks, and the task already in progress is not abandoned.
                while (executed && !stoppingToken.IsCancellationRequested)
                    executed = svc.TryExecuteNextPendingTask(stoppingToken);
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Atlas POP pair hop RIPE correlation task worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, PollInterval);
        }
    }
}
