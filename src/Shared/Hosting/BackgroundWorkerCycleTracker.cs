/*
 * Runs one cycle of a background worker synchronously and records it as a task row when the
 * tracking services are registered. Run adapts synchronous work to RunAsync. RunAsync hands the
 * work to ITaskTrackingService.TrackAsync, while RunAsyncWithProgress drives BeginAsync,
 * CompleteAsync and FailAsync itself so the work can report progress against the task id. Each
 * path blocks the calling thread through SyncOverAsync and holds one CatalogueDbConcurrencyGate
 * slot for the whole cycle. Without the services the work still runs, with plain start and finish
 * logs.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Shared.Hosting;

public static class BackgroundWorkerCycleTracker
{
    public const string SystemRequester = "system";

    public static void Run(
        IServiceProvider services,
        string taskType,
        string workerName,
        ILogger logger,
        CancellationToken cancellationToken,
        Action<CancellationToken> work)
    {
        // Wrapping the action as a completed task lets synchronous work share RunAsync's tracking
        // and logging. Exceptions thrown by work propagate out of the lambda unchanged.
        RunAsync(
            services,
            taskType,
            workerName,
            logger,
            cancellationToken,
            ct =>
            {
                work(ct);
                return Task.CompletedTask;
            });
    }

    public static void RunAsync(
        IServiceProvider services,
        string taskType,
        string workerName,
        ILogger logger,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task> work)
    {
        var tasks = services.GetService<ITaskTrackingService>();
        if (tasks is null)
        {
            // In this untracked path the finish message is logged only when the work completes
            // without throwing, since there is no finally block.
            logger.LogInformation("Background cycle starting ({Worker}).", workerName);
            SyncOverAsync.Run(async () =>
            {
                await work(cancellationToken).ConfigureAwait(false);
            });
            logger.LogInformation("Background cycle finished ({Worker}).", workerName);
            return;
        }

        SyncOverAsync.Run(async () =>
        {
            // Environment.TickCount64 gives monotonic milliseconds, so clock changes do not affect
            // the elapsed figure. The finally block logs it even when the work fails.
            var startedAt = Environment.TickCount64;
            logger.LogInformation(
                "Background cycle starting ({Worker}, task {TaskType}).",
                workerName,
                taskType);
            try
            {
                await tasks.TrackAsync(
                        taskType,
                        SystemRequester,
                        correlationId: null,
                        previousStateJson: null,
                        async () =>
                        {
                            await work(cancellationToken).ConfigureAwait(false);
                            // The result stored on the task is a small JSON object naming the
                            // worker; for example, workerName "Indexer" gives
                            // {"worker":"Indexer"}.
                            return "{\"worker\":\"" + workerName + "\"}";
                        },
                        cancellationToken,
                        successStatus: AlreLioTaskStatus.Completed)
                    .ConfigureAwait(false);
            }
            finally
            {
                logger.LogInformation(
                    "Background cycle finished ({Worker}, task {TaskType}, {ElapsedMs} ms).",
                    workerName,
                    taskType,
                    Environment.TickCount64 - startedAt);
            }
        });
    }

    public static void RunAsyncWithProgress(
        IServiceProvider services,
        string taskType,
        string workerName,
        ILogger logger,
        CancellationToken cancellationToken,
        Func<ITaskCycleProgress, CancellationToken, Task<string>> work)
    {
        var tasks = services.GetService<ITaskTrackingService>();
        var reporter = services.GetService<ITaskProgressReporter>();
        // Tracking needs both services. If either is missing, the work gets a progress object with
        // Guid.Empty as its task id, backed by the registered reporter when there is one and by
        // the no-op reporter otherwise.
        if (tasks is null || reporter is null)
        {
            logger.LogInformation("Background cycle starting ({Worker}).", workerName);
            SyncOverAsync.Run(async () =>
            {
                var progress = new TaskCycleProgress(Guid.Empty, reporter ?? NoOpTaskProgressReporter.Instance);
                await work(progress, cancellationToken).ConfigureAwait(false);
            });
            logger.LogInformation("Background cycle finished ({Worker}).", workerName);
            return;
        }

        SyncOverAsync.Run(async () =>
        {
            var startedAt = Environment.TickCount64;
            logger.LogInformation(
                "Background cycle starting ({Worker}, task {TaskType}).",
                workerName,
                taskType);
            // Stays Guid.Empty until BeginAsync returns, which tells the catch block whether a
            // task row exists to mark as failed.
            var taskId = Guid.Empty;
            try
            {
                var task = await tasks.BeginAsync(
                        taskType,
                        SystemRequester,
                        "{}",
                        ct: cancellationToken)
                    .ConfigureAwait(false);
                taskId = task.Id;
                var progress = new TaskCycleProgress(task.Id, reporter);
                var resultJson = await work(progress, cancellationToken).ConfigureAwait(false);
                await tasks.CompleteAsync(task.Id, resultJson, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                if (taskId != Guid.Empty)
                {
                    try
                    {
                        // Uses the same cancellation token as the cycle. If marking the row fails,
                        // only a warning is logged and the original exception is still rethrown
                        // below.
                        await tasks.FailAsync(taskId, $"{workerName} cycle failed.", cancellationToken)
                            .ConfigureAwait(false);
                    }
                    catch (Exception)
                    {
                        logger.LogWarning(
                            "Background cycle failed and task row could not be marked failed ({Worker}).",
                            workerName);
                    }
                }

                throw;
            }
            finally
            {
                logger.LogInformation(
                    "Background cycle finished ({Worker}, task {TaskType}, {ElapsedMs} ms).",
                    workerName,
                    taskType,
                    Environment.TickCount64 - startedAt);
            }
        });
    }

    /// <summary>
    /// Accepts and discards every progress report, completing immediately.
    /// </summary>
    private sealed class NoOpTaskProgressReporter : ITaskProgressReporter
    {
        public static readonly NoOpTaskProgressReporter Instance = new();

        public Task ReportProgressAsync(
            Guid taskId,
            string payloadJson,
            bool forceFlush = false,
            CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
