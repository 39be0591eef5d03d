/*
 * Classifies pending agents as POPs every five minutes on a dedicated thread. Each pass opens a DI
 * scope and consults the Atlas licence gate. When allowed, it resolves
 * IAtlasPopClassificationService and calls ClassifyPendingAgents inside a tracked cycle with task
 * type "atlas.pop.classify". A failure outside shutdown becomes a warning, and the loop continues
 * after the usual wait.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasPopClassificationWorker : DedicatedThreadWorker
{
    /// <summary>
    /// A five-minute interval means an agent that becomes pending waits at most about five minutes,
    /// plus the time of the current pass, before this worker next calls ClassifyPendingAgents.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasPopClassificationWorker> _logger;

    public AtlasPopClassificationWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasPopClassificationWorker> logger)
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

                // The tracked cycle receives the scope so that the tracker resolves its own
                // services from the same provider as the classification service.
                AtlasWorkerPatterns.RunTrackedCycle(
                    scope,
                    "atlas.pop.classify",
                    nameof(AtlasPopClassificationWorker),
                    _logger,
                    stoppingToken,
                    ct => scope.ServiceProvider.GetRequiredService<IAtlasPopClassificationService>()
                        .ClassifyPendingAgents(ct));
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Atlas POP classification worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, Interval);
        }
    }
}
