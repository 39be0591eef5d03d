/*
 * Records operations as task rows in the database and moves each row from Running to Completed,
 * Failed or another success status. Every method opens and disposes its own context from the
 * factory. An operation is either wrapped whole by TrackAsync, or driven step by step with
 * BeginAsync, ReportProgressAsync and then CompleteAsync or FailAsync. The list methods filter and
 * page rows for display. RollbackAsync records a new tracked task that asks the rollback registry
 * to undo an earlier task and then marks that earlier task RolledBack.
 */
using System.Text.Json;
using AlreLio.Persistence;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace AlreLio.Data.Persistence.Dns;

public sealed class TaskTrackingService(
    IDbContextFactory<AlreLioDbContext> dbFactory,
    ITaskRollbackRegistry rollbackExecutor)
    : ITaskTrackingService
{
    /// <summary>
    /// Adapter for callers whose payload is known up front. The action returns nothing, and the
    /// fixed payload is stored as the summary only once the action succeeds, with no correlation
    /// id.
    /// </summary>
    public Task<AlreLioTaskEntity> TrackAsync(
        string taskType,
        string? requestedBy,
        string payloadJson,
        string? previousStateJson,
        Func<Task> execute,
        CancellationToken ct = default,
        AlreLioTaskStatus successStatus = AlreLioTaskStatus.Completed)
        => TrackAsync(taskType, requestedBy, correlationId: null, previousStateJson,
            async () =>
            {
                await execute().ConfigureAwait(false);
                return payloadJson;
            }, ct, successStatus);

    public async Task<AlreLioTaskEntity> TrackAsync(
        string taskType,
        string? requestedBy,
        string? correlationId,
        string? previousStateJson,
        Func<Task<string?>> executeAndDescribePayloadAsync,
        CancellationToken ct = default,
        AlreLioTaskStatus successStatus = AlreLioTaskStatus.Completed)
    {
        // One context tracks the row through the initial save and the outcome save, so the later
        // saves update the same row.
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        // PayloadJson starts empty and is filled from the delegate's result, so a task that fails
        // keeps an empty payload.
        var row = new AlreLioTaskEntity
        {
            Id = Guid.NewGuid(),
            TaskType = taskType,
            Status = AlreLioTaskStatus.Running,
            RequestedBy = requestedBy,
            PayloadJson = string.Empty,
            PreviousStateJson = previousStateJson,
            CreatedAt = now,
            StartedAt = now,
            CorrelationId = correlationId
        };
        db.Tasks.Add(row);
        // Saving before the delegate runs makes the task visible as Running while it executes, and
        // gives the failure path an existing row to update.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        try
        {
            var summary = await executeAndDescribePayloadAsync().ConfigureAwait(false);
            row.PayloadJson = summary ?? string.Empty;
            row.Status = successStatus;
            // CompletedAt is set only for Completed. Another success status such as Draft leaves
            // the row with no completion time.
            row.CompletedAt = successStatus == AlreLioTaskStatus.Completed
                ? DateTime.UtcNow
                : null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return row;
        }
        catch (Exception ex)
        {
            // Any exception in the try block marks the row Failed with a sanitized message and is
            // then rethrown, so the caller still sees the original error.
            row.Status = AlreLioTaskStatus.Failed;
            row.CompletedAt = DateTime.UtcNow;
            row.ErrorMessage = ManagementApiErrors.SanitizeTaskError(ex.Message);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Starts a task without running anything. The caller keeps the returned row's Id and passes it
    /// to ReportProgressAsync, CompleteAsync or FailAsync.
    /// </summary>
    public async Task<AlreLioTaskEntity> BeginAsync(
        string taskType,
        string? requestedBy,
        string? initialPayloadJson = null,
        string? correlationId = null,
        string? previousStateJson = null,
        CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var now = DateTime.UtcNow;
        var row = new AlreLioTaskEntity
        {
            Id = Guid.NewGuid(),
            TaskType = taskType,
            Status = AlreLioTaskStatus.Running,
            RequestedBy = requestedBy,
            PayloadJson = initialPayloadJson ?? string.Empty,
            PreviousStateJson = previousStateJson,
            CreatedAt = now,
            StartedAt = now,
            CorrelationId = correlationId
        };
        db.Tasks.Add(row);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return row;
    }

    public async Task<bool> ReportProgressAsync(Guid taskId, string payloadJson, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        // Returns false when the row is missing or no longer Running, so late progress cannot
        // overwrite the final payload. TaskProgressReporter uses this result to decide whether to
        // restart its throttle window.
        if (row is null || row.Status != AlreLioTaskStatus.Running) return false;
        row.PayloadJson = payloadJson ?? string.Empty;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return true;
    }

    public async Task<AlreLioTaskEntity> CompleteAsync(Guid taskId, string? payloadJson,
        CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // FirstAsync throws for an unknown id. Unlike ReportProgressAsync, no status check is made
        // here, so the row becomes Completed whatever state it was in.
        var row = await db.Tasks.FirstAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        row.PayloadJson = payloadJson ?? string.Empty;
        row.Status = AlreLioTaskStatus.Completed;
        row.CompletedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return row;
    }

    public async Task<AlreLioTaskEntity> FailAsync(Guid taskId, string errorMessage,
        CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.Tasks.FirstAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        row.Status = AlreLioTaskStatus.Failed;
        row.CompletedAt = DateTime.UtcNow;
        // The message is sanitized before storage, the same as on the TrackAsync failure path.
        row.ErrorMessage = ManagementApiErrors.SanitizeTaskError(errorMessage);
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return row;
    }

    public async Task<AlreLioTaskListPage> ListPageAsync(
        AlreLioTaskStatus? status,
        string? taskType,
        string? search,
        int pageIndex,
        int pageSize,
        CancellationToken ct = default)
    {
        // For example, pageSize 0 becomes 1, pageSize 500 becomes 100, and a negative pageIndex
        // becomes 0.
        var take = Math.Clamp(pageSize, 1, 100);
        var page = Math.Max(pageIndex, 0);

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var q = ApplyListFilters(db.Tasks.AsNoTracking(), status, taskType, search);

        var total = await q.CountAsync(ct).ConfigureAwait(false);
        // This holds the last valid zero-based page index rather than a page count. With 25 rows
        // at 10 per page it is (25-1)/10 = 2, so a request for page 7 is pulled back to page 2.
        // With no rows it is 0.
        var totalPages = total == 0 ? 0 : (total - 1) / take;
        if (page > totalPages)
            page = totalPages;

        // Id breaks ties between equal creation times so that the order, and therefore paging, is
        // stable across requests.
        var items = await q
            .OrderByDescending(t => t.CreatedAt)
            .ThenByDescending(t => t.Id)
            .Skip(page * take)
            .Take(take)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The returned page and size are the clamped values, not the ones requested.
        return new AlreLioTaskListPage(items, total, page, take);
    }

    public async Task<IReadOnlyList<string>> ListTaskTypesAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Lists each distinct task type in the table in sorted order, including rollback types.
        return await db.Tasks.AsNoTracking()
            .Select(t => t.TaskType)
            .Distinct()
            .OrderBy(t => t)
            .ToListAsync(ct).ConfigureAwait(false);
    }

    private static IQueryable<AlreLioTaskEntity> ApplyListFilters(
        IQueryable<AlreLioTaskEntity> q,
        AlreLioTaskStatus? status,
        string? taskType,
        string? search)
    {
        if (status is { } s)
            q = q.Where(t => t.Status == s);

        if (!string.IsNullOrWhiteSpace(taskType))
            q = q.Where(t => t.TaskType == taskType.Trim());

        if (string.IsNullOrWhiteSpace(search)) return q;

        var term = search.Trim();
        // A search term that parses as a GUID becomes an id lookup only and skips the text search.
        if (Guid.TryParse(term, out var id))
            return q.Where(t => t.Id == id);

        // Otherwise the term becomes a case-insensitive PostgreSQL ILIKE pattern matched anywhere
        // in the type, requester, payload, error or correlation id. For example, "50%_x" becomes
        // "%50\%\_x%", so its % and _ match literally.
        var pattern = $"%{EscapeLike(term)}%";
        return q.Where(t =>
            EF.Functions.ILike(t.TaskType, pattern) ||
            EF.Functions.ILike(t.RequestedBy, pattern) ||
            EF.Functions.ILike(t.PayloadJson, pattern) ||
            (t.ErrorMessage != null && EF.Functions.ILike(t.ErrorMessage, pattern)) ||
            (t.CorrelationId != null && EF.Functions.ILike(t.CorrelationId, pattern)));
    }

    /// <summary>
    /// Backslashes are escaped first so that the backslashes added for % and _ are not doubled
    /// again. Backslash is the default LIKE escape character in PostgreSQL.
    /// </summary>
    private static string EscapeLike(string value) =>
        value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal);

    /// <summary>
    /// Read-only lookup: it returns null for an unknown id, and the entity it returns is not
    /// tracked.
    /// </summary>
    public async Task<AlreLioTaskEntity?> FindAsync(Guid id, CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        return await db.Tasks.AsNoTracking().FirstOrDefaultAsync(t => t.Id == id, ct).ConfigureAwait(false);
    }

    public async Task<AlreLioTaskEntity> RollbackAsync(Guid originalTaskId, string? requestedBy, string? correlationId,
        CancellationToken ct = default)
    {
        var original = await FindAsync(originalTaskId, ct).ConfigureAwait(false)
                       ?? throw new KeyNotFoundException($"Task '{originalTaskId:D}' was not found.");

        // Only Completed or Draft rows get past this check, and SupportsRollback further limits
        // Draft rows to dns_record types.
        if (original.Status != AlreLioTaskStatus.Completed &&
            original.Status != AlreLioTaskStatus.Draft)
            throw new InvalidOperationException("Only completed or draft tasks can be rolled back when supported.");

        if (!rollbackExecutor.SupportsRollback(original))
            throw new InvalidOperationException(
                "Rollback is not supported for this task type or payload.");

        // The undo runs as a new tracked task named "<original type>.rollback", for example
        // "domain.delete.rollback", so its outcome is recorded like any other task. The original
        // payload is passed in the previous-state slot.
        return await TrackAsync(
                original.TaskType + ".rollback",
                requestedBy,
                correlationId,
                original.PayloadJson,
                async () =>
                {
                    // The inverse operation runs first, and the original row is marked RolledBack
                    // only if it finishes without throwing. A separate context is needed because
                    // the original was read untracked. The JSON naming the original task becomes
                    // the rollback task's payload.
                    await rollbackExecutor.ExecuteRollbackAsync(original, ct).ConfigureAwait(false);
                    await using var ctx = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
                    var originalRow =
                        await ctx.Tasks.FirstAsync(t => t.Id == originalTaskId, ct).ConfigureAwait(false);
                    originalRow.Status = AlreLioTaskStatus.RolledBack;
                    await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
                    return JsonSerializer.Serialize(
                        new TaskRollbackResultPayload(originalTaskId.ToString("D"), original.TaskType),
                        DNSJsonContext.Default.TaskRollbackResultPayload);
                },
                ct)
            .ConfigureAwait(false);
    }
}
