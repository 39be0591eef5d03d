/*
 * Holds one CancellationTokenSource per task id in a concurrent map, so a run can get a token,
 * another caller can cancel it by id, and Release frees it.
 */
using System.Collections.Concurrent;
using AlreLio.Shared.Persistence;

namespace AlreLio.Data.Persistence.Tasks;

/// <summary>
/// In-memory cancellation sources for alrelio task runs.
/// </summary>
public sealed class AlreLioTaskRunCancellationRegistry : IAlreLioTaskRunCancellation
{
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _sources = new();

    /// <summary>
    /// Repeat calls for the same id share one token until Release. After Release, a new source is
    /// created.
    /// </summary>
    public CancellationToken Register(Guid taskId) =>
        _sources.GetOrAdd(taskId, _ => new CancellationTokenSource()).Token;

    public bool RequestCancel(Guid taskId)
    {
        if (!_sources.TryGetValue(taskId, out var cts))
        {
            // The id was never registered or has already been released.
            return false;
        }

        cts.Cancel();
        return true;
    }

    public void Release(Guid taskId)
    {
        if (_sources.TryRemove(taskId, out var cts))
        {
            cts.Dispose();
        }
    }
}
