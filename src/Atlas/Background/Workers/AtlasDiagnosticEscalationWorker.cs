/*
 * Implements the RunLoop of a DedicatedThreadWorker that opens a DI scope every five minutes until
 * stopped and asks the shared Atlas gate whether work is allowed in that scope. Whether the gate
 * allows or blocks, each iteration ends with exactly one five-minute wait. Any exception is logged
 * as a warning unless shutdown has been requested.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasDiagnosticEscalationWorker : DedicatedThreadWorker
{
    private readonly IServiceScopeFactory _scopeFactory;

    private readonly ILogger<AtlasDiagnosticEscalationWorker> _logger;

    public AtlasDiagnosticEscalationWorker(
        IServiceScopeFactory scopeFactory,
        ILogger<AtlasDiagnosticEscalationWorker> logger)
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
                    // The continue skips the wait at the bottom of the loop, so a blocked
                    // iteration still waits only once.
                    WorkerThreadDelay.Wait(stoppingToken, TimeSpan.FromMinutes(5));
                    continue;
                }
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                // The exception filter only catches while no stop is requested, so exceptions
                // raised after cancellation leave RunLoop instead of being logged here.
                _logger.LogWarning("Atlas diagnostic escalation worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, TimeSpan.FromMinutes(5));
        }
    }
}
