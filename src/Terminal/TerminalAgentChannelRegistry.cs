/*
 * Holds at most one live channel per agent id. Registering a new channel for the same agent
 * disposes the old one, and Unregister removes an entry only if it is still the same channel
 * instance.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using AlreLio.Shared.Api.Terminal;

namespace AlreLio.Terminal;

/// <summary>Registry of agent WebSocket channels (keyed by agent id).</summary>
public sealed class TerminalAgentChannelRegistry : ITerminalAgentChannelRegistry
{
    private readonly ConcurrentDictionary<Guid, TerminalAgentChannel> _channels = new();

    public bool TryGet(Guid agentId, out TerminalAgentChannel? channel) =>
        _channels.TryGetValue(agentId, out channel);

    public void Register(Guid agentId, TerminalAgentChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);
        if (agentId == Guid.Empty)
            throw new ArgumentException("Agent id is required.", nameof(agentId));

        // The replaced channel is disposed, which cancels its Aborted token and ends any receive
        // loop linked to it.
        if (_channels.TryRemove(agentId, out var previous))
            previous.Dispose();

        _channels[agentId] = channel;
    }

    public void Unregister(Guid agentId, TerminalAgentChannel channel)
    {
        // The reference check keeps a stale connection that unregisters late from removing a newer
        // channel for the same agent.
        if (_channels.TryGetValue(agentId, out var current) && ReferenceEquals(current, channel))
            _channels.TryRemove(agentId, out _);
    }

    public bool IsConnected(Guid agentId) =>
        _channels.TryGetValue(agentId, out var ch) && ch.IsOpen;
}
