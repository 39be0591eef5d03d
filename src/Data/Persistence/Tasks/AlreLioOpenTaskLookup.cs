/*
 * Finds tasks of one type that are still Pending or Running, matching them by raw payload JSON, by
 * a deserialized payload, or by exact previous-state JSON. Every lookup starts from OpenTasks over
 * an untracked task set. The payload lookups load Id and PayloadJson for every open task of the
 * type and test each row in memory, while the previous-state lookup filters in the database. Each
 * Has… method awaits its Find… counterpart and reports whether it returned an id.
 */
using System.Linq.Expressions;
using System.Text.Json;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Tasks;

/// <summary>
/// Queries open alrelio tasks by deserialized or serialized payload.
/// </summary>
public static class AlreLioOpenTaskLookup
{
    /// <summary>
    /// A composable filter that keeps rows whose TaskType equals taskType exactly and whose status
    /// is Pending or Running. Callers can chain further operators onto it before the query runs.
    /// </summary>
    public static IQueryable<AlreLioTaskEntity> OpenTasks(
        IQueryable<AlreLioTaskEntity> tasks,
        string taskType) =>
        tasks.Where(t =>
            t.TaskType == taskType &&
            (t.Status == AlreLioTaskStatus.Pending || t.Status == AlreLioTaskStatus.Running));

    /// <summary>
    /// Searches open tasks whose <see cref="AlreLioTaskEntity.PayloadJson"/> satisfies <paramref name="matchPayloadJson"/>.
    /// </summary>
    public static async Task<Guid?> FindOpenTaskIdByPayloadJsonAsync(
        AlreLioDbContext db,
        string taskType,
        Func<string, bool> matchPayloadJson,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(taskType))
        {
            throw new ArgumentException("taskType is required.", nameof(taskType));
        }

        if (matchPayloadJson is null)
        {
            throw new ArgumentNullException(nameof(matchPayloadJson));
        }

        // The predicate is a .NET delegate that cannot become SQL, so every open row of this type
        // is loaded and tested here. Cost grows with the number of open tasks.
        var rows = await OpenTasks(db.Tasks.AsNoTracking(), taskType)
            .Select(t => new { t.Id, t.PayloadJson })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // The query has no ordering, so when several rows match, the id returned is whichever row
        // the database listed first. The result is null when no row matches.
        return rows.FirstOrDefault(r => matchPayloadJson(r.PayloadJson))?.Id;
    }

    /// <summary>
    /// Whether <see cref="FindOpenTaskIdByPayloadJsonAsync"/> matches any open task.
    /// </summary>
    public static async Task<bool> HasOpenTaskByPayloadJsonAsync(
        AlreLioDbContext db,
        string taskType,
        Func<string, bool> matchPayloadJson,
        CancellationToken cancellationToken = default) =>
        await FindOpenTaskIdByPayloadJsonAsync(db, taskType, matchPayloadJson, cancellationToken)
            .ConfigureAwait(false) is not null;

    /// <summary>
    /// Searches open tasks by <see cref="AlreLioTaskEntity.PreviousStateJson"/> for idempotent domain mutations.
    /// </summary>
    public static async Task<Guid?> FindOpenTaskIdByPreviousStateAsync(
        AlreLioDbContext db,
        string taskType,
        string previousStateJson,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(taskType))
        {
            throw new ArgumentException("taskType is required.", nameof(taskType));
        }

        if (string.IsNullOrWhiteSpace(previousStateJson))
        {
            throw new ArgumentException("previousStateJson is required.", nameof(previousStateJson));
        }

        // The stored JSON is compared as an exact string, so equal JSON with different spacing or
        // key order does not match. When several rows match, the earliest by CreatedAt wins.
        return await OpenTasks(db.Tasks.AsNoTracking(), taskType)
            .Where(t => t.PreviousStateJson == previousStateJson)
            .OrderBy(t => t.CreatedAt)
            .Select(t => (Guid?)t.Id)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    public static async Task<bool> HasOpenTaskByPreviousStateAsync(
        AlreLioDbContext db,
        string taskType,
        string previousStateJson,
        CancellationToken cancellationToken = default) =>
        await FindOpenTaskIdByPreviousStateAsync(db, taskType, previousStateJson, cancellationToken)
            .ConfigureAwait(false) is not null;

    /// <summary>
    /// Unlike the other lookups, this one does not check taskType. The deserialize delegate turns
    /// each PayloadJson into a TPayload, and matchPayload decides whether it matches. The first
    /// matching row's id comes back, or null if none matches.
    /// </summary>
    public static async Task<Guid?> FindOpenTaskIdAsync<TPayload>(
        AlreLioDbContext db,
        string taskType,
        Func<TPayload, bool> matchPayload,
        Func<string, TPayload> deserialize,
        CancellationToken cancellationToken = default)
    {
        if (matchPayload is null)
        {
            throw new ArgumentNullException(nameof(matchPayload));
        }

        if (deserialize is null)
        {
            throw new ArgumentNullException(nameof(deserialize));
        }

        var rows = await OpenTasks(db.Tasks.AsNoTracking(), taskType)
            .Select(t => new { t.Id, t.PayloadJson })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        foreach (var row in rows)
        {
            TPayload payload;
            // Any exception from deserialize makes that row count as non-matching, so one
            // unreadable payload does not stop the scan.
            try
            {
                payload = deserialize(row.PayloadJson);
            }
            catch
            {
                continue;
            }

            if (matchPayload(payload))
            {
                return row.Id;
            }
        }

        return null;
    }

    public static async Task<bool> HasOpenTaskAsync<TPayload>(
        AlreLioDbContext db,
        string taskType,
        Func<TPayload, bool> matchPayload,
        Func<string, TPayload> deserialize,
        CancellationToken cancellationToken = default) =>
        await FindOpenTaskIdAsync(db, taskType, matchPayload, deserialize, cancellationToken)
            .ConfigureAwait(false) is not null;

    /// <summary>
    /// The "D" format gives 32 lowercase hex digits in hyphenated groups, and the search is an
    /// ordinal text search. A GUID written in upper case or in braces is therefore not found, while
    /// a hit anywhere in the string counts.
    /// </summary>
    public static bool PayloadJsonContainsGuid(string payloadJson, Guid id) =>
        payloadJson.Contains(id.ToString("D"), StringComparison.Ordinal);
}
