/*
 * Decides when tasks are due and pushes them back. WhereDueForExecution filters a query by
 * ExecuteAfterUtc. DeferExecution resets a task to Pending and moves its due time, so later due
 * queries skip it until then. DeferForRipeDailyQuota applies that reset with a fixed 24-hour
 * delay.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

public static class AlreLioTaskExecutionScheduling
{
    /// <summary>Delay before retrying a task deferred because the daily measurement quota is exhausted.</summary>
    public static readonly TimeSpan RipeDailyQuotaRetryDelay = TimeSpan.FromHours(24);

    /// <summary>
    /// The comparison is inclusive. With utcNow at 10:00, a task due at 10:00 is returned and one
    /// due at 10:01 is not.
    /// </summary>
    public static IQueryable<AlreLioTaskEntity> WhereDueForExecution(
        this IQueryable<AlreLioTaskEntity> query,
        DateTime utcNow) =>
        query.Where(t => t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= utcNow);

    /// <summary>
    /// Only mutates the in-memory entity; the caller must persist it.
    /// </summary>
    public static void DeferExecution(AlreLioTaskEntity task, DateTime executeAfterUtc, string? statusMessage = null)
    {
        task.Status = AlreLioTaskStatus.Pending;
        task.StartedAt = null;
        task.CompletedAt = null;
        task.ExecuteAfterUtc = executeAfterUtc;
        // Overwrites any previous error. A null statusMessage clears it.
        task.ErrorMessage = statusMessage;
    }

    /// <summary>
    /// Example: utcNow at 08:00 gives an ExecuteAfterUtc of 08:00 the next day. A null message is
    /// replaced by the quota-reset text.
    /// </summary>
    public static void DeferForRipeDailyQuota(AlreLioTaskEntity task, DateTime utcNow, string? statusMessage = null) =>
        DeferExecution(
            task,
            utcNow + RipeDailyQuotaRetryDelay,
            statusMessage ?? "Waiting for RIPE Atlas daily measurement quota to reset.");
}
