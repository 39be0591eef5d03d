/*
 * Wraps one agent's WebSocket and sends or receives TerminalFrame objects as UTF-8 JSON text
 * messages. Sends are serialized through a semaphore, receives assemble fragmented messages until
 * the end of the message, and Dispose cancels the Aborted token before closing the socket.
 * HandleAgentChannelAsync links to Aborted, so its loop ends when the channel is disposed.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using AlreLio.Shared.Api.Terminal;

namespace AlreLio.Terminal;

/// <summary>Single agent WebSocket channel (JSON text frames only).</summary>
public sealed class TerminalAgentChannel : IDisposable
{
    /// <summary>
    /// A WebSocket allows one outstanding send at a time, so concurrent SendAsync callers queue
    /// here.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private readonly CancellationTokenSource _cts = new();
    private readonly WebSocket _socket;
    /// <summary>
    /// Set to 1 by Interlocked.Exchange so that Dispose runs its body once.
    /// </summary>
    private int _disposed;

    public Guid AgentId { get; }
    /// <summary>
    /// Cancelled by Dispose, which lets readers linked to it stop waiting.
    /// </summary>
    public CancellationToken Aborted => _cts.Token;
    public bool IsOpen => _socket.State == WebSocketState.Open;

    public TerminalAgentChannel(Guid agentId, WebSocket socket)
    {
        if (agentId == Guid.Empty)
            throw new ArgumentException("Agent id is required.", nameof(agentId));
        ArgumentNullException.ThrowIfNull(socket);
        AgentId = agentId;
        _socket = socket;
    }

    public async Task SendAsync(TerminalFrame frame, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var json = JsonSerializer.Serialize(frame, TerminalJsonContext.Default.TerminalFrame);
        var payload = Encoding.UTF8.GetBytes(json);
        await _sendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // The state is checked after taking the gate, and frames are silently dropped on a
            // socket that is no longer open.
            if (_socket.State != WebSocketState.Open)
                return;
            await _socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            _sendGate.Release();
        }
    }

    public async Task<TerminalFrame?> ReceiveAsync(CancellationToken ct)
    {
        // Messages larger than 64 KiB arrive in several receives and are joined in the stream.
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
            // A close message is reported as null rather than as a frame.
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            ms.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        // GetBuffer can be longer than the data written, so only Length bytes are decoded.
        var json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
        return JsonSerializer.Deserialize(json, TerminalJsonContext.Default.TerminalFrame);
    }

    public void Dispose()
    {
        // A second Dispose returns immediately, which keeps the semaphore and token source from
        // being disposed twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        try
        {
            _cts.Cancel();
        }
        catch
        {
            // best effort
        }

        try
        {
            // The close handshake is awaited synchronously, so Dispose blocks until it finishes or
            // fails.
            if (_socket.State == WebSocketState.Open)
                _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None)
                    .GetAwaiter().GetResult();
        }
        catch
        {
            // best effort
        }

        try
        {
            _socket.Dispose();
        }
        catch
        {
            // best effort
        }

        _sendGate.Dispose();
        _cts.Dispose();
    }
}
