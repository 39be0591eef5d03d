/*
 * Throttles progress writes per task id, forwarding a payload to the tracking service at most once
 * per two-second window unless forced. The window restarts only when the service reports the write
 * succeeded.
 */
using System.Collections.Concurrent;
using AlreLio.Shared.Persistence;

namespace AlreLio.Data.Persistence.Dns;

public sealed class TaskProgressReporter(ITaskTrackingService tasks) : ITaskProgressReporter
{
    private static readonly TimeSpan MinWriteInterval = TimeSpan.FromSeconds(2);

    private sealed class ThrottleState
    {
        public DateTime? LastWriteUtc;
    }

    private readonly ConcurrentDictionary<Guid, ThrottleState> _throttleByTaskId = new();

    public async Task ReportProgressAsync(Guid taskId, string payloadJson, bool forceFlush = false,
        CancellationToken cancellationToken = default)
    {
        if (taskId == Guid.Empty) return;

        var state = _throttleByTaskId.GetOrAdd(taskId, _ => new ThrottleState());
        var now = DateTime.UtcNow;
        // For example, after a write at 10.0s, a call at 11.5s is dropped because 1.5s is under
        // 2s, and a call at 12.0s goes through. forceFlush skips this check so a final payload is
        // not held back.
        if (!forceFlush && state.LastWriteUtc is { } last && now - last < MinWriteInterval) return;

        var ok = await tasks
            .ReportProgressAsync(taskId, payloadJson, cancellationToken)
            .ConfigureAwait(false);
        if (ok) state.LastWriteUtc = now;
    }
}
