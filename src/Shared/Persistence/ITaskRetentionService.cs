/*
 * Runs one task retention cycle, offered in both async and blocking forms with the same result
 * type.
 */
using System.Threading;
using System.Threading.Tasks;

namespace AlreLio.Shared.Persistence;

public interface ITaskRetentionService
{
  Task<TaskRetentionCycleResult> RunCycleAsync(CancellationToken ct = default);

  TaskRetentionCycleResult RunCycle(CancellationToken ct = default);
}
