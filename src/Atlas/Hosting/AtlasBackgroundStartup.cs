/*
 * Starts up to three named background threads: one applies ClickHouse migrations, one seeds geo
 * reference data and then runs startup reconciliation, and one runs reconciliation alone. All
 * three share one linked cancellation source, held in static fields and guarded by a single lock.
 * Stop cancels that source, waits a bounded time for each thread, then clears the fields. Each
 * thread's work runs inside a loop that retries after a fixed backoff on any failure other than
 * its own cancellation.
 */
using AlreLio.Atlas.ClickHouse;
using AlreLio.Atlas.Seed;
using AlreLio.Atlas.Services;
using AlreLio.Data;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Hosting;

/// <summary>
/// Runs Atlas ClickHouse migration and geo reference seed on dedicated supervised Worker threads
/// (not thread-pool fire-and-forget). Startup reconciliation already uses a supervised worker.
/// </summary>
public static class AtlasBackgroundStartup
{
    /// <summary>
    /// Delay before reconciliation starts, applied after the Testing check on every reconciliation
    /// run, including the one chained after the geo seed.
    /// </summary>
    private static readonly TimeSpan PostReadyReconciliationGrace = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Upper bound per thread in Stop, so stopping can block for up to 90 seconds across the three
    /// threads.
    /// </summary>
    private static readonly TimeSpan StopJoinTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Pause between a failed attempt and its retry; attempts are unlimited, so a job that always
    /// fails retries about every 5 seconds until cancellation.
    /// </summary>
    private static readonly TimeSpan SupervisorBackoff = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Serialises start and stop so the static token source and thread fields are never replaced
    /// while another caller is using them.
    /// </summary>
    private static readonly object Gate = new();

    private static CancellationTokenSource? _hostStoppingCts;
    private static Thread? _clickHouseThread;
    private static Thread? _geoSeedThread;
    private static Thread? _reconciliationThread;

    /// <summary>Starts ClickHouse bootstrap and geo seed workers.</summary>
    public static void StartBootstrap(IServiceProvider services, CancellationToken hostStoppingToken)
    {
        lock (Gate)
        {
            // A repeated call disposes the previous source and overwrites the thread fields, so
            // Stop joins only the threads from the latest call.
            _hostStoppingCts?.Dispose();
            // Linking lets Stop cancel the workers on its own, while host shutdown still cancels
            // them too.
            _hostStoppingCts = CancellationTokenSource.CreateLinkedTokenSource(hostStoppingToken);
            CancellationToken token = _hostStoppingCts.Token;
            ILoggerFactory loggerFactory = services.GetRequiredService<ILoggerFactory>();

            _clickHouseThread = StartSupervisedThread(
                "AtlasClickHouseBootstrap",
                token,
                loggerFactory,
                () => RunClickHouseBootstrap(services, token));

            _geoSeedThread = StartSupervisedThread(
                "AtlasGeoReferenceSeed",
                token,
                loggerFactory,
                () => RunGeoReferenceSeedAndReconcile(services, token));
        }
    }

    /// <summary>Starts startup reconciliation when hosted service path runs without a full app factory.</summary>
    public static void StartReconciliation(IServiceProvider services, CancellationToken hostStoppingToken)
    {
        lock (Gate)
        {
            // Skips when an earlier reconciliation thread is still running, and replaces one that
            // has finished; this check does not look at the reconciliation chained in the geo seed
            // thread.
            if (_reconciliationThread is { IsAlive: true })
                return;

            // Reuses the source from StartBootstrap when present, so one Stop cancels all three
            // threads; in that case hostStoppingToken is not linked in.
            if (_hostStoppingCts is null)
                _hostStoppingCts = CancellationTokenSource.CreateLinkedTokenSource(hostStoppingToken);

            CancellationToken token = _hostStoppingCts.Token;
            ILoggerFactory loggerFactory = services.GetRequiredService<ILoggerFactory>();
            _reconciliationThread = StartSupervisedThread(
                "AtlasStartupReconcile",
                token,
                loggerFactory,
                () => RunStartupReconciliation(services, token));
        }
    }

    public static void Stop()
    {
        lock (Gate)
        {
            try
            {
                // Cancelling before joining lets the loops and waits see the token and exit; the
                // catch covers a source that is already disposed.
                _hostStoppingCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            JoinThread(_clickHouseThread);
            JoinThread(_geoSeedThread);
            JoinThread(_reconciliationThread);

            _clickHouseThread = null;
            _geoSeedThread = null;
            _reconciliationThread = null;
            _hostStoppingCts?.Dispose();
            _hostStoppingCts = null;
        }
    }

    private static void RunClickHouseBootstrap(IServiceProvider services, CancellationToken cancellationToken)
    {
        AtlasClickHouseOptions options = services.GetRequiredService<AtlasClickHouseOptions>();
        // Migrations are held until the host reports that it has started.
        WaitForApplicationStarted(services, cancellationToken);
        AtlasClickHouseBootstrap.ApplyMigrations(options.ConnectionString, cancellationToken);
    }

    private static void RunGeoReferenceSeedAndReconcile(IServiceProvider services, CancellationToken cancellationToken)
    {
        IDbContextFactory<AlreLioDbContext> contextFactory =
            services.GetRequiredService<IDbContextFactory<AlreLioDbContext>>();
        WaitForApplicationStarted(services, cancellationToken);
        AtlasGeoReferenceSeed.EnsureSeed(contextFactory, cancellationToken);
        // Reconciliation runs on this thread only after the seed returns; if the seed throws, the
        // supervisor retries the seed and the reconciliation together.
        RunStartupReconciliation(services, cancellationToken);
    }

    private static void RunStartupReconciliation(IServiceProvider services, CancellationToken cancellationToken)
    {
        SyncOverAsync.Run(() => RunStartupReconciliationAsync(services, cancellationToken));
    }

    private static async Task RunStartupReconciliationAsync(IServiceProvider services, CancellationToken cancellationToken)
    {
        IServiceScopeFactory scopeFactory = services.GetRequiredService<IServiceScopeFactory>();
        IHostEnvironment environment = services.GetRequiredService<IHostEnvironment>();
        ILogger logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("AtlasStartupReconcile");

        // In the Testing environment this returns at once, before the grace delay and before any
        // task row is written.
        if (environment.IsEnvironment("Testing"))
            return;

        WorkerThreadDelay.Wait(cancellationToken, PostReadyReconciliationGrace);

        using IServiceScope scope = scopeFactory.CreateScope();
        IServiceProvider provider = scope.ServiceProvider;
        ITaskTrackingService tasks = provider.GetRequiredService<ITaskTrackingService>();
        ITaskProgressReporter reporter = provider.GetRequiredService<ITaskProgressReporter>();
        IAtlasStartupReconciliationService reconcile =
            provider.GetRequiredService<IAtlasStartupReconciliationService>();

        AlreLioTaskEntity? task = null;
        try
        {
            // The task row is created first so that the outcome or failure can be recorded against
            // its Id.
            task = await tasks.BeginAsync(
                    "atlas.startup.reconcile",
                    "system",
                    "{}",
                    null,
                    null,
                    cancellationToken)
                .ConfigureAwait(false);

            var progress = new TaskCycleProgress(task.Id, reporter);
            string outcome = await reconcile.ReconcileAfterHostStartAsync(progress, cancellationToken).ConfigureAwait(false);
            await tasks.CompleteAsync(task.Id, outcome, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation pass straight through, leaving the row as begun; other
            // failures mark the row failed, but only if it was created.
            if (task is not null)
            {
                try
                {
                    await tasks.FailAsync(task.Id, "Atlas startup reconcile failed.", cancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A failure while marking the row is only logged, so the original exception is
                    // still rethrown below and reaches the supervisor for a retry.
                    logger.LogWarning("Atlas startup reconcile failed and task row could not be marked failed.");
                }
            }

            throw;
        }
    }

    private static void WaitForApplicationStarted(IServiceProvider services, CancellationToken cancellationToken)
    {
        IHostApplicationLifetime lifetime = services.GetRequiredService<IHostApplicationLifetime>();
        // ApplicationStarted is a token that is cancelled once the host has started, so an
        // already-cancelled token means there is nothing to wait for.
        if (lifetime.ApplicationStarted.IsCancellationRequested)
            return;

        using var waitHandle = new ManualResetEventSlim(false);
        CancellationTokenRegistration registration = lifetime.ApplicationStarted.Register(() => waitHandle.Set());
        try
        {
            // Wait with a cancellation token throws OperationCanceledException when that token is
            // cancelled, which the supervisor treats as a stop.
            if (!waitHandle.Wait(Timeout.Infinite, cancellationToken))
                cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            // Removes the callback so it cannot set the event after the using block has disposed
            // it.
            registration.Dispose();
        }
    }

    private static Thread StartSupervisedThread(
        string name,
        CancellationToken cancellationToken,
        ILoggerFactory loggerFactory,
        Action work)
    {
        ILogger logger = loggerFactory.CreateLogger(name);
        var thread = WorkerThreadFactory.Create(() =>
        {
            // Repeats the work until it returns normally or the token is cancelled; a normal
            // return breaks out after one run.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    work();
                    break;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation ends the loop quietly only when this token is cancelled; any
                    // other OperationCanceledException falls to the general catch and is retried.
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Atlas startup thread {Thread} failed; restarting after backoff.", name);
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    try
                    {
                        // Cancellation during the backoff is caught just below and ends the loop.
                        WorkerThreadDelay.Wait(cancellationToken, SupervisorBackoff);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }
        }, name);

        thread.Start();
        return thread;
    }

    private static void JoinThread(Thread? thread)
    {
        // Threads that were never started or have finished are skipped; a thread still running
        // after 30 seconds is left running, and Stop clears its field anyway.
        if (thread is { IsAlive: true })
            thread.Join(StopJoinTimeout);
    }
}
