/*
 * Fans out per-task log lines and status changes to in-process readers. Subscribe gives each
 * caller its own unbounded channel and registers that channel's writer under the task id. Publish
 * copies the writer list under the shared lock, then writes outside it. Disposing a subscription
 * removes its writer and completes its channel, which ends the reader's stream. The _subscribers
 * map is the only shared state, and every access goes through _gate.
 */
using System.Threading.Channels;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Data.Persistence.Agent;

/// <summary>
/// A common base lets one channel carry both log lines and status changes, in publish order;
/// readers tell them apart by type.
/// </summary>
internal abstract record AlreLioTaskStreamEvent;

internal sealed record AlreLioTaskLogLineEvent(AlreLioTaskLogLine Line) : AlreLioTaskStreamEvent;

internal sealed record AlreLioTaskStatusEvent(string Status, string? ErrorMessage) : AlreLioTaskStreamEvent;

internal sealed class AlreLioTaskLogSubscription : IDisposable
{
    private readonly AlreLioTaskLogHub _hub;
    private readonly Guid _taskId;
    /// <summary>
    /// Zero until Dispose first runs; it is changed only through Interlocked.
    /// </summary>
    private int _disposed;

    internal AlreLioTaskLogSubscription(
        AlreLioTaskLogHub hub,
        Guid taskId,
        ChannelReader<AlreLioTaskStreamEvent> reader,
        ChannelWriter<AlreLioTaskStreamEvent> writer)
    {
        _hub = hub;
        _taskId = taskId;
        Reader = reader;
        Writer = writer;
    }

    internal ChannelReader<AlreLioTaskStreamEvent> Reader { get; }

    internal ChannelWriter<AlreLioTaskStreamEvent> Writer { get; }

    public void Dispose()
    {
        // Exchange lets exactly one caller through, so a repeated or concurrent Dispose neither
        // removes nor completes twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // A Publish that copied the list before this removal can still call TryWrite after
        // completion; that write returns false and the event is dropped.
        _hub.RemoveSubscriber(_taskId, Writer);
        Writer.TryComplete();
    }
}

internal sealed class AlreLioTaskLogHub
{
    private readonly object _gate = new();
    private readonly Dictionary<Guid, List<ChannelWriter<AlreLioTaskStreamEvent>>> _subscribers = new();

    /// <summary>
    /// Registers a subscriber for a task, returning its subscription.
    /// </summary>
    public AlreLioTaskLogSubscription Subscribe(Guid taskId)
    {
        // Because the channel is unbounded, TryWrite only fails once the channel is completed,
        // never for capacity. SingleWriter is false because publishers on different threads and
        // Dispose all write to the same channel.
        var channel = Channel.CreateUnbounded<AlreLioTaskStreamEvent>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = false
        });

        lock (_gate)
        {
            // The list is created on first subscribe. It stays in the map even after it empties,
            // which is why Publish also checks Count.
            if (!_subscribers.TryGetValue(taskId, out var list))
            {
                list = [];
                _subscribers[taskId] = list;
            }

            list.Add(channel.Writer);
        }

        return new AlreLioTaskLogSubscription(this, taskId, channel.Reader, channel.Writer);
    }

    internal void RemoveSubscriber(Guid taskId, ChannelWriter<AlreLioTaskStreamEvent> writer)
    {
        lock (_gate)
        {
            // An unknown task id or an already removed writer is a no-op.
            if (_subscribers.TryGetValue(taskId, out var list))
                list.Remove(writer);
        }
    }

    public void PublishLine(Guid taskId, AlreLioTaskLogLine line) =>
        Publish(taskId, new AlreLioTaskLogLineEvent(line));

    public void PublishStatus(Guid taskId, string status, string? errorMessage) =>
        Publish(taskId, new AlreLioTaskStatusEvent(status, errorMessage));

    private void Publish(Guid taskId, AlreLioTaskStreamEvent evt)
    {
        List<ChannelWriter<AlreLioTaskStreamEvent>> writers;
        lock (_gate)
        {
            // With no current subscribers the event is discarded; a later subscriber never sees
            // it.
            if (!_subscribers.TryGetValue(taskId, out var list) || list.Count == 0)
                return;

            // Copying the list lets the writes run outside the lock without racing a concurrent
            // Subscribe or RemoveSubscriber that changes the list.
            writers = [.. list];
        }

        foreach (var writer in writers)
            writer.TryWrite(evt);
    }
}
