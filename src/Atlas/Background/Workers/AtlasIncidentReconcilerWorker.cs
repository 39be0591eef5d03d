/*
 * Reconciles open incidents once a minute on a dedicated thread. Each pass creates a DI scope and
 * consults the licence gate. When Atlas work is allowed, it resolves IAtlasIncidentCorrelator and
 * calls ReconcileOpenIncidents inside a tracked cycle with task type "atlas.incident.reconcile". A
 * pass that throws while the service is not stopping is logged as a warning, and the next pass
 * still runs a minute later.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasIncidentReconcilerWorker : DedicatedThreadWorker
{
    /// <summary>
    /// Interval between incident reconciliation passes.
    /// </summary>
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasIncidentReconcilerWorker> _logger;

    public AtlasIncidentReconcilerWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasIncidentReconcilerWorker> logger)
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
                // When the gate refuses, the pass waits the same minute and checks again. A change
                // in licence state is therefore seen on the next check, about one interval later.
                if (!AtlasWorkerPatterns.IsAtlasWorkAllowedInScope(scope, stoppingToken))
                {
                    WorkerThreadDelay.Wait(stoppingToken, Interval);
                    continue;
                }

                // The correlator is resolved inside the callback from the per-pass scope. Any
                // scoped state it holds is therefore new on each reconciliation pass.
                AtlasWorkerPatterns.RunTrackedCycle(
                    scope,
                    "atlas.incident.reconcile",
                    nameof(AtlasIncidentReconcilerWorker),
                    _logger,
                    stoppingToken,
                    ct => scope.ServiceProvider.GetRequiredService<IAtlasIncidentCorrelator>()
                        .ReconcileOpenIncidents(ct));
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Atlas incident reconciler worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, Interval);
        }
    }
}
