/*
 * Mutable per-session state shared by the browser and agent loops of the bridge: fixed identity
 * fields, terminal size, the bound browser socket, an activity timestamp and a one-way closed
 * flag.
 */
using AlreLio.Shared.Api.Terminal;

namespace AlreLio.Terminal;

/// <summary>In-memory state for one browser terminal session.</summary>
public sealed class TerminalSession
{
    public required Guid SessionId { get; init; }
    public required Guid IdHost { get; init; }
    public required Guid IdAgent { get; init; }
    public required string Command { get; init; }
    public required TerminalSessionMode Mode { get; init; }
    public required string OperatorUserId { get; init; }
    public int Cols { get; set; }
    public int Rows { get; set; }
    /// <summary>
    /// Remains null until a browser binds, and the bridge uses that to tell unbound sessions apart.
    /// </summary>
    public System.Net.WebSockets.WebSocket? BrowserSocket { get; set; }
    public DateTime LastActivityUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Serializes sends to the browser socket, because the agent loop, the browser loop and the
    /// close path all write to it.
    /// </summary>
    public readonly SemaphoreSlim BrowserSendGate = new(1, 1);
    /// <summary>
    /// Goes from 0 to 1 once and is read with Volatile so that other threads see the change.
    /// </summary>
    private int _closed;

    public bool IsClosed => Volatile.Read(ref _closed) != 0;

    public void MarkClosed() => Interlocked.Exchange(ref _closed, 1);

    public void Touch() => LastActivityUtc = DateTime.UtcNow;
}
