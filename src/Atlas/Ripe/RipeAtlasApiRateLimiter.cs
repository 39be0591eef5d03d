/*
 * Spaces permits at least 500 ms apart using the monotonic Environment.TickCount64. This gives at
 * most two per second across all callers sharing the singleton.
 */
namespace AlreLio.Atlas.Ripe;

public sealed class RipeAtlasApiRateLimiter
{
    public const int MaxRequestsPerSecond = 2;

    /// <summary>
    /// 1000 / 2 = 500 ms between permits.
    /// </summary>
    private static readonly long MinIntervalMs = 1000L / MaxRequestsPerSecond;

    private readonly SemaphoreSlim _sync = new(1, 1);
    private long _nextPermittedTicks;

    public async Task WaitForPermitAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _sync.WaitAsync(cancellationToken).ConfigureAwait(false);
            long remaining;
            try
            {
                var now = Environment.TickCount64;
                remaining = _nextPermittedTicks - now;
                // The first call sees a reserved time of 0, so it passes at once. Each call that
                // passes reserves the slot 500 ms past now.
                if (remaining <= 0)
                {
                    _nextPermittedTicks = now + MinIntervalMs;
                    break;
                }
            }
            finally
            {
                _sync.Release();
            }

            // The delay runs outside the semaphore, so other callers are not blocked during the
            // sleep. Each caller checks again after waking, because another may have taken the
            // slot meanwhile.
            await Task.Delay((int)remaining, cancellationToken).ConfigureAwait(false);
        }
    }
}
