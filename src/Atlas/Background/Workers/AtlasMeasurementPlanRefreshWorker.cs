/*
 * Rebuilds the measurement plans of all agents once an hour on a dedicated thread. Each pass opens
 * a DI scope and checks the Atlas licence gate. If work is allowed, it runs
 * IAtlasMeasurementPlanRefreshService.RefreshAllAgentPlans inside a tracked cycle under
 * "atlas.measurement.plan.refresh". Any failure outside shutdown is logged as a warning, and the
 * loop waits a full hour before the next attempt.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasMeasurementPlanRefreshWorker : DedicatedThreadWorker
{
    /// <summary>
    /// The gated path waits for this same hour. A licence that starts allowing Atlas work can
    /// therefore wait up to an hour before the first refresh runs.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasMeasurementPlanRefreshWorker> _logger;

    public AtlasMeasurementPlanRefreshWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasMeasurementPlanRefreshWorker> logger)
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
                // The scope is created before the licence check. This is because the gate resolves
                // its checker from this scope's service provider.
                using var scope = _scopeFactory.CreateScope();
                if (!AtlasWorkerPatterns.IsAtlasWorkAllowedInScope(scope, stoppingToken))
                {
                    WorkerThreadDelay.Wait(stoppingToken, Interval);
                    continue;
                }

                AtlasWorkerPatterns.RunTrackedCycle(
                    scope,
                    "atlas.measurement.plan.refresh",
                    nameof(AtlasMeasurementPlanRefreshWorker),
                    _logger,
                    stoppingToken,
                    ct => scope.ServiceProvider.GetRequiredService<IAtlasMeasurementPlanRefreshService>()
                        .RefreshAllAgentPlans(ct));
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Atlas measurement plan refresh worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, Interval);
        }
    }
}
