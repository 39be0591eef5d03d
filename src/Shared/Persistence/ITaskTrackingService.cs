/*
 * Contract for persisted operator tasks. TrackAsync runs an execute delegate and records it in one
 * call, while BeginAsync, ReportProgressAsync, CompleteAsync and FailAsync let a caller drive a
 * task step by step. Listing, lookup and rollback work on the stored task rows.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence;

public interface ITaskTrackingService
{
  /// <summary>
  /// Runs execute and records the task; successStatus picks the status written on success and is
  /// Completed unless set.
  /// </summary>
  Task<AlreLioTaskEntity> TrackAsync(
    string taskType,
    string requestedBy,
    string payloadJson,
    string previousStateJson,
    Func<Task> execute,
    CancellationToken ct = default,
    AlreLioTaskStatus successStatus = AlreLioTaskStatus.Completed);

  /// <summary>
  /// Like the overload taking <c>execute</c>, but the success payload is the string returned by
  /// <paramref name="executeAndDescribePayloadAsync"/>.
  /// </summary>
  Task<AlreLioTaskEntity> TrackAsync(
    string taskType,
    string requestedBy,
    string correlationId,
    string previousStateJson,
    Func<Task<string?>> executeAndDescribePayloadAsync,
    CancellationToken ct = default,
    AlreLioTaskStatus successStatus = AlreLioTaskStatus.Completed);

  /// <summary>
  /// Returns a page of tasks filtered by optional status, type and search text; paging is by index
  /// and size.
  /// </summary>
  Task<AlreLioTaskListPage> ListPageAsync(
    AlreLioTaskStatus? status,
    string? taskType,
    string? search,
    int pageIndex,
    int pageSize,
    CancellationToken ct = default);

  /// <summary>Distinct <c>task_type</c> values ordered A–Z, for filter dropdowns without scanning full task rows.</summary>
  Task<IReadOnlyList<string>> ListTaskTypesAsync(CancellationToken ct = default);

  /// <summary>
  /// The nullable result allows for an id that matches no task.
  /// </summary>
  Task<AlreLioTaskEntity?> FindAsync(Guid id, CancellationToken ct = default);

  /// <summary>
  /// Rolls back an earlier task by its id, recording who asked and a correlation id.
  /// </summary>
  Task<AlreLioTaskEntity> RollbackAsync(
    Guid originalTaskId,
    string requestedBy,
    string correlationId,
    CancellationToken ct = default);

  /// <summary>
  /// Starts a task for step-by-step tracking; the payload, correlation id and previous state are
  /// all optional.
  /// </summary>
  Task<AlreLioTaskEntity> BeginAsync(
    string taskType,
    string requestedBy,
    string initialPayloadJson = null,
    string correlationId = null,
    string previousStateJson = null,
    CancellationToken ct = default);

  /// <summary>Persist <see cref="AlreLio.Shared.Configuration.AlreLioTaskStatus.Running"/> progress JSON (throttled by timer; last wins).</summary>
  Task<bool> ReportProgressAsync(Guid taskId, string payloadJson, CancellationToken ct = default);

  Task<AlreLioTaskEntity> CompleteAsync(Guid taskId, string payloadJson, CancellationToken ct = default);

  Task<AlreLioTaskEntity> FailAsync(Guid taskId, string errorMessage, CancellationToken ct = default);
}
