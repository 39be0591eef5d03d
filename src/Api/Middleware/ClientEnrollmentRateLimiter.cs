/*
 * Counts attempts per key in fixed time windows held in a thread-safe dictionary, allowing up to a
 * set number per window and reporting how long to wait once the limit is passed.
 */
using System.Collections.Concurrent;

namespace AlreLio.Api.Middleware;

public sealed class ClientEnrollmentRateLimiter
{
    private readonly int _maxAttempts;
    private readonly TimeSpan _windowLength;
    private readonly ConcurrentDictionary<string, Window> _windows = new(StringComparer.Ordinal);

    public ClientEnrollmentRateLimiter(int maxAttempts = 20, TimeSpan? windowLength = null)
    {
        _maxAttempts = maxAttempts;
        _windowLength = windowLength ?? TimeSpan.FromMinutes(1);
    }

    public bool TryAcquire(string key, out TimeSpan retryAfter)
    {
        // Blank keys are never limited.
        if (string.IsNullOrWhiteSpace(key))
        {
            retryAfter = TimeSpan.Zero;
            return true;
        }

        var now = DateTime.UtcNow;
        // A window restarts at 1 once its length has passed since StartUtc; otherwise its count
        // grows, rejected calls included. With 20 per minute, a 21st call 40 seconds in is refused
        // with retryAfter of 20 seconds.
        var window = _windows.AddOrUpdate(
            key,
            _ => new Window(1, now),
            (_, existing) => now - existing.StartUtc >= _windowLength
                ? new Window(1, now)
                : existing with { Count = existing.Count + 1 });

        if (window.Count <= _maxAttempts)
        {
            retryAfter = TimeSpan.Zero;
            return true;
        }

        retryAfter = _windowLength - (now - window.StartUtc);
        if (retryAfter < TimeSpan.Zero)
        {
            retryAfter = TimeSpan.Zero;
        }

        return false;
    }

    private sealed record Window(int Count, DateTime StartUtc);
}
