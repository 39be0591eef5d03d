/*
 * Drains geo triangulation work in bursts. Each cycle opens a DI scope, checks the Atlas gate,
 * then runs up to 64 passes over four IAtlasGeoTriangulationTaskService steps: start pending hop
 * tasks, start the next pending task, advance running hop tasks, and advance a running task. A
 * pass in which no step makes progress ends the burst, and the loop sleeps one second between
 * cycles. The hop concurrency limit is read from the AtlasConfig resolved in the cycle's scope.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasGeoTriangulationTaskWorker : DedicatedThreadWorker
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasGeoTriangulationTaskWorker> _logger;

    public AtlasGeoTriangulationTaskWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasGeoTriangulationTaskWorker> logger)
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

                var taskService = scope.ServiceProvider.GetRequiredService<IAtlasGeoTriangulationTaskService>();
                var atlasConfig = scope.ServiceProvider.GetRequiredService<AtlasConfig>();
                var maxConcurrent = atlasConfig.HopGeoMaxConcurrentTriangulationTasks;

                // Caps one burst so that, even when every pass keeps reporting progress, the scope
                // is released and the gate re-checked after at most 64 passes.
                const int maxPassesPerCycle = 64;
                for (var pass = 0; pass < maxPassesPerCycle && !stoppingToken.IsCancellationRequested; pass++)
                {
                    // A pass counts as progress if any of the four steps reports work, either by a
                    // positive count or a true result; all four steps run on every pass regardless
                    // of what the earlier ones returned.
                    var progressedThisPass = false;

                    var hopQueued = taskService.TryExecutePendingHopTasks(maxConcurrent, stoppingToken);
                    if (hopQueued > 0)
                    {
                        progressedThisPass = true;
                    }

                    if (taskService.TryExecuteNextPendingTask(stoppingToken))
                    {
                        progressedThisPass = true;
                    }

                    var hopAdvanced = taskService.TryAdvanceRunningHopTriangulationTasks(stoppingToken);
                    if (hopAdvanced > 0)
                    {
                        progressedThisPass = true;
                    }

                    if (taskService.TryAdvanceRunningTriangulationTask(stoppingToken))
                    {
                        progressedThisPass = true;
                    }

                    // Example: passes 1 and 2 report progress and pass 3 reports none, so two
                    // information lines are logged (pass 1 and pass 2) and the burst ends at pass
                    // 3.
                    if (!progressedThisPass)
                    {
                        break;
                    }

                    _logger.LogInformation(
                        "Atlas geo triangulation task worker advanced triangulation work (pass {Pass}).",
                        pass + 1);
                }
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("Atlas geo triangulation task worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, PollInterval);
        }
    }
}
