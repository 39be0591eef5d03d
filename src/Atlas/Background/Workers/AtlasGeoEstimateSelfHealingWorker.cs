/*
 * Periodically runs the geo estimate self-healing audit. Each cycle opens a DI scope, checks the
 * Atlas gate, and runs IAtlasGeoEstimateSelfHealingService.RunScheduledAudit through the
 * tracked-cycle helper under the name atlas.geo.estimate.self_heal. The count the audit returns is
 * logged only when it is positive. Cycles are spaced by a configured number of hours, and failures
 * outside shutdown are logged as warnings before the next wait.
 */
using AlreLio.Atlas.Services;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace AlreLio.Atlas.Background.Workers;

public sealed class AtlasGeoEstimateSelfHealingWorker : DedicatedThreadWorker
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly AtlasConfig _atlasConfig;
    private readonly ILogger<AtlasGeoEstimateSelfHealingWorker> _logger;

    public AtlasGeoEstimateSelfHealingWorker(
        IServiceScopeFactory scopeFactory,
        AtlasConfig atlasConfig,
        ILogger<AtlasGeoEstimateSelfHealingWorker> logger)
    {
        _scopeFactory = scopeFactory;
        _atlasConfig = atlasConfig;
        _logger = logger;
    }

    protected override ILogger WorkerLogger => _logger;

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        // The interval is read once, before the loop, so this loop never sees a later change to
        // GeoSelfHealAuditIntervalHours. Math.Max keeps it at least one hour: 0 or -3 becomes 1
        // hour, and 6 stays 6 hours.
        var auditInterval = TimeSpan.FromHours(Math.Max(1, _atlasConfig.GeoSelfHealAuditIntervalHours));

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                if (!AtlasWorkerPatterns.IsAtlasWorkAllowedInScope(scope, stoppingToken))
                {
                    WorkerThreadDelay.Wait(stoppingToken, auditInterval);
                    continue;
                }

                AtlasWorkerPatterns.RunTrackedCycle(
                    scope,
                    "atlas.geo.estimate.self_heal",
                    nameof(AtlasGeoEstimateSelfHealingWorker),
                    _logger,
                    stoppingToken,
                    ct =>
                    {
                        // The service is resolved from this iteration's scope, so it lives only as
                        // long as that scope, and the lambda's token ct is passed to it rather
                        // than stoppingToken.
                        var corrected = scope.ServiceProvider
                            .GetRequiredService<IAtlasGeoEstimateSelfHealingService>()
                            .RunScheduledAudit(ct);
                        if (corrected > 0)
                        {
                            _logger.LogInformation(
                                "Atlas geo estimate self-healing corrected {Count} estimate(s).",
                                corrected);
                        }
                    });
            }
            catch (Exception) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("Atlas geo estimate self-healing worker iteration failed.");
            }

            WorkerThreadDelay.Wait(stoppingToken, auditInterval);
        }
    }
}
