using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlreLio.Shared.Persistence;

/// <summary>
/// Marks operator <c>dns-record</c> tasks linked via <c>dns_sync_apply_attempts.task_id</c> completed or failed.
/// </summary>
public interface ILinkedDNSRecordTaskCompletionService
{
    /// <summary>
    /// Fails the linked task when the apply commit did not succeed.
    /// </summary>
    Task FailLinkedTaskOnApplyCommitFailureAsync(
        Guid applyId,
        string failureSummary,
        CancellationToken ct = default);

    /// <summary>
    /// Completes or fails the linked task from the apply's terminal state.
    /// </summary>
    Task FinalizeLinkedTaskForTerminalApplyAsync(
        Guid applyId,
        CancellationToken ct = default);
}
