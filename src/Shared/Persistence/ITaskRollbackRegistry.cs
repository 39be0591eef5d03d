using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence;

/// <summary>
/// Dispatches operator-requested task rollbacks by <see cref="AlreLioTaskEntity.TaskType"/>.
/// Only task types with a registered handler support the rollback action.
/// </summary>
public interface ITaskRollbackRegistry
{
  /// <summary>
  /// Check this before calling ExecuteRollbackAsync.
  /// </summary>
  bool SupportsRollback(AlreLioTaskEntity completedTask);

  /// <summary>
  /// Intended only for completed tasks whose type has a registered handler.
  /// </summary>
  Task ExecuteRollbackAsync(AlreLioTaskEntity completedTask, CancellationToken ct);
}
