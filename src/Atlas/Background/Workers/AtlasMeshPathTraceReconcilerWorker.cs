/*
 * Keeps path trace plans between POP pairs up to date, every five minutes on a dedicated thread.
 * Each pass opens a DI scope and checks the licence gate. When Atlas work is allowed, it calls
 * IAtlasPopPathTracePlanService.EnsurePopPairPathTracePlans inside a tracked cycle named
 * "atlas.mesh.path_trace". Failures outside shutdown are logged and do not stop the loop.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasMeshPathTraceReconcilerWorker : DedicatedThreadWorker
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);

    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ILogger<AtlasMeshPathTraceReconcilerWorker> _logger;

    public AtlasMeshPathTraceReconcilerWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasMeshPathTraceReconcilerWorker> logger)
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
                // This worker does not use a continue. A refused pass skips the tracked cycle and
                // falls through to the single wait at the bottom, so a refused pass and an allowed
                // pass both wait five minutes.
                if (AtlasWorkerPatterns.IsAtlasWorkAllowedInScope(scope, stoppingToken))
                    AtlasWorkerPatterns.RunTrackedCycle(
                        scope,
                        "atlas.mesh.path_trace",
                        nameof(AtlasMeshPathTraceReconcilerWorker),
                        _logger,
                        stoppingToken,
                        ct => scope.ServiceProvider.GetRequiredService<IAtlasPopPathTracePlanService>()
                            .EnsurePopPairPathTracePlans(ct));
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Atlas mesh path trace reconciler worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, Interval);
        }
    }
}
