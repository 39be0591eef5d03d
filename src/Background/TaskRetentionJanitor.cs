/*
 * Runs task retention on a dedicated thread: after a 30-second startup delay it calls the
 * retention service, then repeats about hourly, logging per-table purge counts whenever a cycle
 * removed anything. It stays idle in the Testing environment and when EventRetentionDays is zero
 * or negative, and ends without error when the stopping token is cancelled. Failures inside the
 * hourly loop are logged and the loop carries on.
 */
using AlreLio.Data.Persistence.Host;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

public sealed class TaskRetentionJanitor : DedicatedThreadWorker
{
    private readonly IHostEnvironment environment;
    private readonly ITaskRetentionService retention;
    private readonly TaskRetentionOptions options;
    private readonly ILogger<TaskRetentionJanitor> logger;

    public TaskRetentionJanitor(
        IHostEnvironment environment,
        ITaskRetentionService retention,
        TaskRetentionOptions options,
        ILogger<TaskRetentionJanitor> logger)
    {
        this.environment = environment;
        this.retention = retention;
        this.options = options;
        this.logger = logger;
    }

    protected override ILogger WorkerLogger => logger;

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        if (environment.IsEnvironment("Testing"))
        {
            return;
        }

        // A retention period of zero or less turns the janitor off entirely: no cycle runs and not
        // even the startup line is logged.
        if (options.EventRetentionDays <= 0)
        {
            return;
        }

        var cycleInterval = TimeSpan.FromHours(1);
        logger.LogInformation(
            "TaskRetentionJanitor started (event retention {Days} days, interval {IntervalHours} hours).",
            options.EventRetentionDays,
            cycleInterval.TotalHours);

        try
        {
            // This first run sits outside the per-cycle handler, so an exception other than
            // cancellation here is not caught by this method; cancellation during the delay or the
            // run simply returns.
            WorkerThreadDelay.Wait(stoppingToken, TimeSpan.FromSeconds(30));
            RunOnce(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return;
        }

        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    RunOnce(stoppingToken);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "TaskRetentionJanitor cycle failed.");
                }

                WorkerThreadDelay.Wait(stoppingToken, cycleInterval);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Logs only when the cycle reports AnyPurged, so cycles that removed nothing leave no log
    /// line.
    /// </summary>
    private void RunOnce(CancellationToken ct)
    {
        var cycle = retention.RunCycle(ct);
        if (cycle.AnyPurged)
        {
            logger.LogInformation(
                "Task retention cycle (retention {RetentionDays} days): purged {TasksPurged} task row(s), {AuditPurged} audit log row(s), {ApplyOpsPurged} apply op row(s), {AppliesPurged} sync apply row(s), {DecisionsPurged} apply decision row(s). Housekeeping does not create Tasks ledger rows.",
                options.EventRetentionDays,
                cycle.TasksPurged,
                cycle.OperatorAuditLogsHardDeleted,
                cycle.DNSZoneApplyOpsHardDeleted,
                cycle.DNSSyncAppliesHardDeleted,
                cycle.DNSSyncApplyDecisionsHardDeleted);
        }
    }
}
