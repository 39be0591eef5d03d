/*
 * Runs a one-second loop that keeps triangulation work queued. Each allowed iteration calls three
 * hop-related steps on IAtlasGeoTriangulationTaskService in a fixed order. At least fifteen
 * minutes apart, it also enqueues due scheduled POP triangulation tasks. The time of the last POP
 * scheduling is held in an instance field that persists across iterations, which gives POP
 * scheduling a slower cadence inside the same loop. Hop enqueue counts and POP scheduling are
 * logged at information level.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasGeoTriangulationReconcilerWorker : DedicatedThreadWorker
{
    private static readonly TimeSpan HopEnqueueInterval = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan PopScheduleInterval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// These batch sizes are passed to the service: 20 for each POP scheduling call and 10 for each
    /// hop enqueue call.
    /// </summary>
    private const int PopBatchSize = 20;
    private const int HopBatchSize = 10;

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasGeoTriangulationReconcilerWorker> _logger;
    private DateTime _lastPopScheduleUtc;

    public AtlasGeoTriangulationReconcilerWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasGeoTriangulationReconcilerWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _logger = logger;
        // Starting from MinValue makes now minus this value exceed fifteen minutes, so the first
        // allowed iteration schedules POP tasks at once.
        _lastPopScheduleUtc = DateTime.MinValue;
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
                    WorkerThreadDelay.Wait(stoppingToken, HopEnqueueInterval);
                    continue;
                }

                var taskService = scope.ServiceProvider.GetRequiredService<IAtlasGeoTriangulationTaskService>();
                var now = DateTime.UtcNow;

                taskService.PromoteHopGeoRefinementAfterRipeCoordinateApply(stoppingToken);
                taskService.DismissHopGeoWorkForRegisteredCompleteEstimates(stoppingToken);
                var hopEnqueued = taskService.EnqueueDuePendingHopMeasurements(HopBatchSize, stoppingToken);

                var popScheduled = false;
                // The check uses >=, so exactly fifteen minutes counts: a last run at 10:00:00 and
                // now at 10:15:00 schedules again. The timestamp is stored only after
                // EnqueueDueScheduledTriangulationTasks returns, so if that call throws, the next
                // iteration retries.
                if (now - _lastPopScheduleUtc >= PopScheduleInterval)
                {
                    taskService.EnqueueDueScheduledTriangulationTasks(PopBatchSize, stoppingToken);
                    _lastPopScheduleUtc = now;
                    popScheduled = true;
                }

                if (hopEnqueued > 0)
                {
                    _logger.LogInformation(
                        "Queued {Count} hop geo triangulation task(s).",
                        hopEnqueued);
                }

                if (popScheduled)
                {
                    _logger.LogInformation(
                        "Atlas geo triangulation reconciler scheduled due POP triangulation tasks.");
                }
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("Atlas geo triangulation reconciler iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, HopEnqueueInterval);
        }
    }
}
