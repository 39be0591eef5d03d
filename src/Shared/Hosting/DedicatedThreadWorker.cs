/*
 * Runs a worker loop on its own foreground thread and restarts it after failures. Start creates
 * the thread with a token linked to the host's stopping token. The thread waits a startup jitter
 * derived from its name, then calls RunLoop; after an unhandled exception it logs the error, waits
 * five seconds and calls RunLoop again. Stop cancels that token and joins the thread, and Dispose
 * stops once and makes later Start calls throw. _gate serialises Start and Stop.
 */
using Microsoft.Extensions.Logging;

namespace AlreLio.Shared.Hosting;

/// <summary>
/// Long-running worker on a foreground thread with supervisor restart. Does not use the ASP.NET thread pool.
/// </summary>
public abstract class DedicatedThreadWorker : IDisposable
{
    private static readonly TimeSpan DefaultJoinTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan SupervisorBackoff = TimeSpan.FromSeconds(5);

    private readonly object _gate = new();
    private CancellationTokenSource? _linkedStoppingCts;
    private Thread? _thread;
    private bool _disposed;

    protected abstract void RunLoop(CancellationToken stoppingToken);

    protected virtual ILogger? WorkerLogger => null;

    public void Start(CancellationToken hostStoppingToken)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        lock (_gate)
        {
            // A second Start while the thread is running is ignored. Once the thread has exited, a
            // fresh token source and thread replace the old ones.
            if (_thread is { IsAlive: true })
            {
                return;
            }

            _linkedStoppingCts?.Dispose();
            _linkedStoppingCts = CancellationTokenSource.CreateLinkedTokenSource(hostStoppingToken);
            var name = GetType().Name;
            _thread = WorkerThreadFactory.Create(() => SupervisorLoop(_linkedStoppingCts.Token), name);
            _thread.Start();
        }
    }

    public void Stop(TimeSpan? joinTimeout = null)
    {
        lock (_gate)
        {
            if (_thread is null)
            {
                return;
            }

            try
            {
                _linkedStoppingCts?.Cancel();
            }
            catch (ObjectDisposedException)
            {
            }

            var timeout = joinTimeout ?? DefaultJoinTimeout;
            // If the thread misses the timeout it keeps running, but the references are cleared
            // anyway, so a later Start can create a new thread.
            if (_thread.IsAlive && !_thread.Join(timeout))
            {
                WorkerLogger?.LogWarning(
                    "Worker thread {Worker} did not stop within {TimeoutSeconds}s.",
                    GetType().Name,
                    timeout.TotalSeconds);
            }

            _thread = null;
            _linkedStoppingCts?.Dispose();
            _linkedStoppingCts = null;
        }
    }

    private void SupervisorLoop(CancellationToken stoppingToken)
    {
        try
        {
            WorkerThreadDelay.Wait(stoppingToken, ComputeStartupJitter(GetType().Name));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return;
        }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A normal return from RunLoop ends the supervisor for good; only exceptions
                // trigger a restart. An OperationCanceledException thrown while the token is not
                // cancelled counts as a failure.
                RunLoop(stoppingToken);
                return;
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                WorkerLogger?.LogError(
                    ex,
                    "Background worker {Worker} loop failed; restarting after backoff.",
                    GetType().Name);
            }

            if (stoppingToken.IsCancellationRequested)
            {
                return;
            }

            try
            {
                WorkerThreadDelay.Wait(stoppingToken, SupervisorBackoff);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                return;
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        Stop();
        _disposed = true;
        GC.SuppressFinalize(this);
    }

    private static TimeSpan ComputeStartupJitter(string workerName)
    {
        // Gives 0 to 2999 ms: the remainder lies in -2999..2999 and Math.Abs makes it positive,
        // which spreads workers with different names apart at startup.
        var hash = Math.Abs(workerName.GetHashCode(StringComparison.Ordinal) % 3000);
        return TimeSpan.FromMilliseconds(hash);
    }
}
