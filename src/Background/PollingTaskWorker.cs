using AlreLio.Shared.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Background;

/// <summary>
/// Loop shared by the task-queue workers: one pass per interval, outside the Testing environment
/// only. A pass that fails is logged and the loop keeps going; shutdown cancellation ends it.
/// </summary>
public abstract class PollingTaskWorker : DedicatedThreadWorker
{
    private readonly IHostEnvironment environment;
    private readonly ILogger logger;

    protected PollingTaskWorker(IHostEnvironment environment, ILogger logger)
    {
        this.environment = environment;
        this.logger = logger;
    }

    protected override ILogger WorkerLogger => logger;

    /// <summary>Wait after every pass, failed or not.</summary>
    protected abstract TimeSpan PollInterval { get; }

    /// <summary>
    /// False while licensing refuses the work: the pass is skipped and checked again next
    /// interval, so a restored licence resumes work without a restart.
    /// </summary>
    protected virtual bool IsWorkAllowed(CancellationToken ct) => true;

    protected abstract void RunPass(CancellationToken ct);

    protected override void RunLoop(CancellationToken stoppingToken)
    {
        if (environment.IsEnvironment("Testing"))
        {
            return;
        }

        logger.LogInformation("{Worker} started.", GetType().Name);
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    if (IsWorkAllowed(stoppingToken))
                    {
                        RunPass(stoppingToken);
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "{Worker} pass failed.", GetType().Name);
                }

                WorkerThreadDelay.Wait(stoppingToken, PollInterval);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>Runs <paramref name="tryExecuteNext"/> until it reports no more due work.</summary>
    protected static void Drain(Func<CancellationToken, bool> tryExecuteNext, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && tryExecuteNext(ct))
        {
        }
    }
}
