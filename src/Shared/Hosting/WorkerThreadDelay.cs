/*
 * Blocks the thread for the delay and exits early with OperationCanceledException once the token
 * is cancelled. Zero or negative delays only check for cancellation.
 */
namespace AlreLio.Shared.Hosting;

public static class WorkerThreadDelay
{
    public static void Wait(CancellationToken cancellationToken, TimeSpan delay)
    {
        if (delay <= TimeSpan.Zero)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return;
        }

        if (cancellationToken.WaitHandle.WaitOne(delay))
        {
            cancellationToken.ThrowIfCancellationRequested();
        }
    }
}
