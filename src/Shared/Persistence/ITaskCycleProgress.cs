/*
 * Reports the progress of one phase of a task cycle and builds the final completed payload from
 * outcome counters.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlreLio.Shared.Persistence;

public interface ITaskCycleProgress
{
  /// <summary>
  /// The total count is nullable, for phases whose total is not known in advance.
  /// </summary>
  Task ReportPhaseAsync(
    string phaseKind,
    string phaseLabel,
    int processedCount,
    int? totalCount,
    string? unitLabel = null,
    IReadOnlyDictionary<string, int>? counters = null,
    CancellationToken cancellationToken = default);

  string BuildCompletedPayload(
    string phaseKind,
    string phaseLabel,
    IReadOnlyDictionary<string, int> outcomeCounters,
    string? unitLabel = null);
}
