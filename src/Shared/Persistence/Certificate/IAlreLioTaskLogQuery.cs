/*
 * Declares a query that returns a task's log lines following a given sequence number.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public interface IAlreLioTaskLogQuery
{
  Task<IReadOnlyList<AlreLioTaskLogLine>> ListAfterSequenceAsync(
    Guid taskId,
    int afterSequence,
    CancellationToken ct = default);
}
