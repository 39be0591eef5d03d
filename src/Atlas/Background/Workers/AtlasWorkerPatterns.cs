/*
 * Holds the shared steps of the Atlas background workers: a licence gate check and two
 * tracked-cycle wrappers. Each step takes the worker's current IServiceScope and resolves what it
 * needs from that scope's ServiceProvider. Workers call the gate first and run a cycle only when
 * the gate allows it.
 */
using AlreLio.Api.Licensing;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Background.Workers;

internal static class AtlasWorkerPatterns
{
    internal static bool IsAtlasWorkAllowedInScope(IServiceScope scope, CancellationToken stoppingToken)
    {
        // GetService is used rather than GetRequiredService, so a missing registration gives null
        // instead of an exception. LicenseWorkerGate decides what a null checker means.
        var licenseChecker = scope.ServiceProvider.GetService<IAlreLioLicenseChecker>();
        return LicenseWorkerGate.IsAtlasWorkAllowed(licenseChecker, stoppingToken);
    }

    internal static void RunTrackedCycle(
        IServiceScope scope,
        string taskType,
        string workerName,
        ILogger logger,
        CancellationToken stoppingToken,
        Action<CancellationToken> work)
    {
        // Forwards the call unchanged to BackgroundWorkerCycleTracker.Run. The task type string
        // identifies the cycle, and workerName together with the logger identify who ran it.
        BackgroundWorkerCycleTracker.Run(
            scope.ServiceProvider,
            taskType,
            workerName,
            logger,
            stoppingToken,
            work);
    }

    internal static void RunTrackedCycleWithProgress(
        IServiceScope scope,
        string taskType,
        string workerName,
        ILogger logger,
        CancellationToken stoppingToken,
        Func<ITaskCycleProgress, CancellationToken, Task<string>> work)
    {
        // Passes an asynchronous delegate, which takes progress and returns a Task<string>, to the
        // tracker's progress-reporting runner. This method itself stays synchronous and returns
        // nothing.
        BackgroundWorkerCycleTracker.RunAsyncWithProgress(
            scope.ServiceProvider,
            taskType,
            workerName,
            logger,
            stoppingToken,
            work);
    }

    /// <summary>
    /// This helper writes the given message as a warning and adds no exception or structured
    /// arguments.
    /// </summary>
    internal static void LogIterationFailed(ILogger logger, string message)
    {
        logger.LogWarning(message);
    }
}
