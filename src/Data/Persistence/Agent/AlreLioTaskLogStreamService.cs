/*
 * Streams a task's log to a caller by first replaying the stored lines after a given sequence,
 * then following live hub events until a status arrives, the channel closes or the caller cancels.
 * The subscription is taken before the stored lines are read, so a line published in between is
 * not lost. The highest sequence seen so far filters out any line that arrives by both paths. If
 * nothing arrives within the keep-alive interval, the task is reloaded so a terminal status is
 * still reported; otherwise a keep-alive message is yielded.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Data.Persistence.Agent;

internal sealed class AlreLioTaskLogStreamService : IAlreLioTaskLogStreamService
{
    /// <summary>
    /// How long to wait for a channel event before rechecking the task and yielding a keep-alive.
    /// </summary>
    private static readonly TimeSpan KeepAliveInterval = TimeSpan.FromSeconds(15);
    private readonly IAlreLioTaskLogQuery _logQuery;
    private readonly ITaskTrackingService _tasks;
    private readonly AlreLioTaskLogHub _hub;

    public AlreLioTaskLogStreamService(IAlreLioTaskLogQuery logQuery, ITaskTrackingService tasks, AlreLioTaskLogHub hub)
    {
        _logQuery = logQuery;
        _tasks = tasks;
        _hub = hub;
    }

    public async IAsyncEnumerable<AlreLioTaskStreamMessage> StreamAsync(Guid taskId, int afterSequence, [EnumeratorCancellation] CancellationToken ct = default)
    {
        // An unknown task yields an empty stream rather than an error.
        var task = await _tasks.FindAsync(taskId, ct).ConfigureAwait(false);
        if (task is null)
        {
            yield break;
        }

        // Subscribing before the backlog query is what closes the gap between the two. The using
        // scope disposes the subscription however enumeration stops.
        using var subscription = _hub.Subscribe(taskId);
        var lastSequence = afterSequence;
        var lines = await _logQuery.ListAfterSequenceAsync(taskId, afterSequence, ct).ConfigureAwait(false);
        foreach (var line in lines)
        {
            lastSequence = Math.Max(lastSequence, line.Sequence);
            yield return new AlreLioTaskStreamLogLine(line.Sequence, line.Kind, line.Text);
        }

        // A task that has already completed or failed gets its stored status after the backlog,
        // with no live phase.
        if (IsTerminal(task.Status))
        {
            yield return new AlreLioTaskStreamStatus(
                AlreLioTaskStatusJsonConverter.ToStorageValue(task.Status),
                task.ErrorMessage);

            yield break;
        }

        var terminalSeen = false;
        while (!ct.IsCancellationRequested)
        {
            while (subscription.Reader.TryRead(out var evt))
            {
                switch (evt)
                {
                    case AlreLioTaskLogLineEvent log:
                        // Lines already sent from the backlog can also arrive here. For example,
                        // with lastSequence at 42, events for 41 and 42 are skipped and 43 is
                        // sent.
                        if (log.Line.Sequence <= lastSequence)
                        {
                            continue;
                        }

                        lastSequence = log.Line.Sequence;
                        yield return new AlreLioTaskStreamLogLine(log.Line.Sequence, log.Line.Kind, log.Line.Text);
                        break;
                    case AlreLioTaskStatusEvent statusEvent:
                        yield return new AlreLioTaskStreamStatus(statusEvent.Status, statusEvent.ErrorMessage);

                        // Any status event ends the stream, whatever status it carries.
                        terminalSeen = true;
                        break;
                }

                if (terminalSeen)
                {
                    break;
                }
            }

            if (terminalSeen)
            {
                break;
            }

            // If the caller's token fires during this wait, the exception is not caught below and
            // ends the enumeration.
            var result = await WaitForChannelOrKeepAliveAsync(subscription.Reader, ct).ConfigureAwait(false);
            if (result == ChannelWaitResult.Closed)
            {
                break;
            }

            if (result == ChannelWaitResult.TimedOut)
            {
                task = await _tasks.FindAsync(taskId, ct).ConfigureAwait(false);
                if (task is null)
                {
                    yield break;
                }

                if (IsTerminal(task.Status))
                {
                    yield return new AlreLioTaskStreamStatus(
                        AlreLioTaskStatusJsonConverter.ToStorageValue(task.Status),
                        task.ErrorMessage);

                    break;
                }

                yield return new AlreLioTaskStreamKeepAlive();
            }
        }
    }

    private static async Task<ChannelWaitResult> WaitForChannelOrKeepAliveAsync(ChannelReader<AlreLioTaskStreamEvent> reader, CancellationToken ct)
    {
        // The linked source fires either on the caller's token or after the keep-alive interval.
        // The exception filter tells the two apart by checking the caller's token, so only the
        // timeout becomes TimedOut.
        using var keepAliveCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        keepAliveCts.CancelAfter(KeepAliveInterval);
        try
        {
            return await reader.WaitToReadAsync(keepAliveCts.Token).ConfigureAwait(false)
                ? ChannelWaitResult.DataReady
                : ChannelWaitResult.Closed;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ChannelWaitResult.TimedOut;
        }
    }

    private enum ChannelWaitResult
    {
        DataReady,
        TimedOut,
        Closed,
    }

    private static bool IsTerminal(AlreLioTaskStatus status)
        => status is AlreLioTaskStatus.Completed or AlreLioTaskStatus.Failed;
}
