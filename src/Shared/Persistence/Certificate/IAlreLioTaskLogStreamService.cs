/*
 * Declares an asynchronous stream of task messages that starts after a given sequence number.
 */
namespace AlreLio.Shared.Persistence.Certificate;

public interface IAlreLioTaskLogStreamService
{
  IAsyncEnumerable<AlreLioTaskStreamMessage> StreamAsync(
    Guid taskId,
    int afterSequence,
    CancellationToken ct = default);
}
