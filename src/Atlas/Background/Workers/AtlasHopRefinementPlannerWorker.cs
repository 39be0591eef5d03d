/*
 * Refreshes hop refinement assignments every fifteen minutes on a dedicated thread. Each pass
 * creates a DI scope and stops at the Atlas licence gate if work is not allowed. Otherwise it runs
 * IAtlasHopRefinementPlanner.RefreshAssignmentsAsync through the progress-reporting tracked cycle
 * under the task type "atlas.hop.refinement.plan". A failed pass is logged as a warning, and the
 * loop still waits the full interval before trying again.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasHopRefinementPlannerWorker : DedicatedThreadWorker
{
    /// <summary>
    /// This interval is fixed rather than configured. The same fifteen minutes applies after a pass
    /// refused by the licence gate and after a normal pass.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(15);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasHopRefinementPlannerWorker> _logger;

    public AtlasHopRefinementPlannerWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasHopRefinementPlannerWorker> logger)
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

                // This is the only worker here that uses the progress variant. The planner gets
                // the ITaskCycleProgress and token supplied by the tracker, and the string it
                // returns becomes the result of the Task<string> handed back to the tracker.
                AtlasWorkerPatterns.RunTrackedCycleWithProgress(
                    scope,
                    "atlas.hop.refinement.plan",
                    nameof(AtlasHopRefinementPlannerWorker),
                    _logger,
                    stoppingToken,
                    async (progress, ct) =>
                        await scope.ServiceProvider.GetRequiredService<IAtlasHopRefinementPlanner>()
                            .RefreshAssignmentsAsync(progress, ct)
                            .ConfigureAwait(false));
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Atlas hop refinement planner worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, Interval);
        }
    }
}
