/*
 * Builds progress JSON for one task and forwards running updates to an ITaskProgressReporter.
 * ReportPhaseAsync remembers the last phase kind so it can tell the reporter when a phase begins,
 * while BuildCompletedPayload only returns the final JSON and sends nothing. Counter dictionaries
 * are copied into the payload.
 */
using AlreLio.Shared.Persistence.Atlas;

namespace AlreLio.Shared.Persistence;

public sealed class TaskCycleProgress(Guid taskId, ITaskProgressReporter reporter) : ITaskCycleProgress
{
    private string? _lastPhaseKind;

    public async Task ReportPhaseAsync(string phaseKind, string phaseLabel, int processedCount, int? totalCount, string? unitLabel = null, IReadOnlyDictionary<string, int>? counters = null, CancellationToken cancellationToken = default)
    {
        // Ordinal comparison with the previous call; the first call with a non-null kind counts as
        // a change because _lastPhaseKind starts null.
        bool phaseChanged = !string.Equals(_lastPhaseKind, phaseKind, StringComparison.Ordinal);
        _lastPhaseKind = phaseKind;
        AtlasTaskProgressPayload payload = new()
        {
            PhaseKind = phaseKind,
            PhaseLabel = phaseLabel,
            ProcessedCount = processedCount,
            TotalCount = totalCount,
            StatusKind = "running",
            UnitLabel = unitLabel,
            Counters = counters is null ? null : new Dictionary<string, int>(counters)
        };
        await reporter.ReportProgressAsync(
            taskId,
            payload.ToJson(),
            phaseChanged,
            cancellationToken).ConfigureAwait(false);
    }

    public string BuildCompletedPayload(string phaseKind, string phaseLabel, IReadOnlyDictionary<string, int> outcomeCounters, string? unitLabel = null)
    {
        // Example: counters {ok: 3, failed: 1} give 4 processed. With no counters or all zeros,
        // TotalCount is left null.
        int processedCount = outcomeCounters.Values.Sum();
        return new AtlasTaskProgressPayload
        {
            PhaseKind = phaseKind,
            PhaseLabel = phaseLabel,
            ProcessedCount = processedCount,
            TotalCount = processedCount > 0 ? processedCount : null,
            StatusKind = "completed",
            UnitLabel = unitLabel,
            Counters = new Dictionary<string, int>(outcomeCounters)
        }.ToJson();
    }
}
