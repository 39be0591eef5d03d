/*
 * Lets callers report a progress phase to an optional sink without null checks.
 */
using AlreLio.Shared.Persistence;

namespace AlreLio.Atlas.Services;

internal static class AtlasTaskProgressReporting
{
    /// <summary>
    /// A null sink yields a completed task; otherwise arguments pass through, with unit and
    /// counters moved before the token.
    /// </summary>
    internal static Task ReportPhaseIfPresentAsync(
        ITaskCycleProgress? progress,
        string phaseKind,
        string phaseLabel,
        int processedCount,
        int? totalCount,
        CancellationToken cancellationToken,
        string? unit = null,
        IReadOnlyDictionary<string, int>? counters = null)
        => progress is null
            ? Task.CompletedTask
            : progress.ReportPhaseAsync(phaseKind, phaseLabel, processedCount, totalCount, unit, counters, cancellationToken);
}
