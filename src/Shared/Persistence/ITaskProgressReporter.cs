using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlreLio.Shared.Persistence;

/// <summary>
/// Persist operator task progress on <c>alrelio_tasks.result_json</c> (last wins, throttled).
/// </summary>
public interface ITaskProgressReporter
{
  /// <summary>
  /// forceFlush skips throttling, for final or key updates.
  /// </summary>
  Task ReportProgressAsync(
    Guid taskId,
    string payloadJson,
    bool forceFlush = false,
    CancellationToken cancellationToken = default);
}
