/*
 * Drives mesh path trace tasks: it starts pending ones and advances running ones, polling every
 * two seconds on a dedicated thread. Each pass opens a DI scope, checks the licence gate, and
 * resolves one IAtlasMeshPathTraceTaskService. It keeps calling that service until a round does no
 * work. This worker does not use a tracked cycle.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasMeshPathTraceTaskWorker : DedicatedThreadWorker
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasMeshPathTraceTaskWorker> _logger;

    public AtlasMeshPathTraceTaskWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasMeshPathTraceTaskWorker> logger)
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

                // One service instance serves the whole drain loop below, and the scope is
                // disposed only after the loop ends.
                var svc = scope.ServiceProvider.GetRequiredService<IAtlasMeshPathTraceTaskService>();
                var executed = true;
                // Starting a pending task comes before advancing a running task. A round advances
                // a running task only when no pending task was executed. For example, with two
                // pending tasks, rounds one and two start those tasks. Rounds after that advance
                // running tasks until both calls return false, and then the pass ends and waits
                // two seconds.
                while (executed && !stoppingToken.IsCancellationRequested)
                {
                    executed = svc.TryExecuteNextPendingTask(stoppingToken);
                    if (!executed)
                        executed = svc.TryAdvanceRunningPathTraceTask(stoppingToken);
                }
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Atlas mesh path trace task worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, PollInterval);
        }
    }
}
