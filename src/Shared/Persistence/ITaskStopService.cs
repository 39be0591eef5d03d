using System;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence;

/// <summary>
/// Operator-driven stop for non-terminal tasks. If the task has an active
/// <see cref="IAlreLioTaskRunCancellation"/> registration, signals cooperative cancellation;
/// otherwise marks the row <see cref="AlreLioTaskStatus.Failed"/> with <c>STOPPED_BY_OPERATOR</c>.
/// </summary>
public interface ITaskStopService
{
    /// <summary>
    /// Returns the task row after the stop is applied.
    /// </summary>
    Task<AlreLioTaskEntity> StopAsync(Guid taskId, CancellationToken ct = default);
}
