/*
 * Connects operator browser WebSockets to agent channels, one terminal session at a time.
 * OpenAsync checks the host and agent, reserves one of at most 8 slots per host and registers the
 * session. It then issues a one-time ticket, tells the agent to open the session and schedules a
 * close if no browser binds before the ticket expires. BindBrowserAsync pumps browser frames
 * toward the agent and HandleAgentChannelAsync pumps agent frames toward the browser, each routing
 * by session id. Every teardown path ends in CloseSession or RemoveSession. RemoveSession is the
 * one place that releases the host slot and removes the session from the shared dictionaries.
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using AlreLio.Shared.Api;
using AlreLio.Shared.Api.Terminal;
using AlreLio.Shared.Persistence.Cloud;
using Microsoft.Extensions.Logging;

namespace AlreLio.Terminal;

/// <summary>Bridges operator browser sessions to agent channels.</summary>
public sealed class TerminalSessionBridge : ITerminalSessionBridge
{
    /// <summary>
    /// Sessions stay here from OpenAsync until RemoveSession, and both pump loops look them up by
    /// id.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TerminalSession> _sessions = new();
    /// <summary>
    /// Count of open sessions per host id. It is incremented in OpenAsync and decremented on
    /// rejection or in RemoveSession, and it never goes below zero.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> _sessionsPerHost = new();
    private readonly ITerminalAgentChannelRegistry _channels;
    private readonly ITerminalTicketStore _tickets;
    private readonly ILogger<TerminalSessionBridge> _logger;

    public TerminalSessionBridge(
        ITerminalAgentChannelRegistry channels,
        ITerminalTicketStore tickets,
        ILogger<TerminalSessionBridge> logger)
    {
        _channels = channels;
        _tickets = tickets;
        _logger = logger;
    }

    public async Task<OpenCloudHostTerminalResponse> OpenAsync(
        CloudHostListItem host,
        OpenCloudHostTerminalRequest request,
        string operatorUserId,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(host);
        ArgumentNullException.ThrowIfNull(request);

        // ValidateCommand returns an error message, or null when the command is acceptable.
        var commandError = TerminalLimits.ValidateCommand(request.Command);
        if (commandError is not null)
            throw new ArgumentException(commandError);

        if (host.Host.ProvisionStatus != CloudHostProvisionStatus.Ready)
            throw new InvalidOperationException("Host must be Ready before opening a terminal.");

        // A live agent channel is required before a slot is reserved, so a failure here never
        // touches the per-host count.
        if (!_channels.TryGet(host.Host.IdAgent, out var channel) || channel is null || !channel.IsOpen)
            throw new InvalidOperationException("The host agent is not connected for terminal sessions.");

        // The slot is reserved first and checked afterwards. For example, with 8 sessions open the
        // count becomes 9 and is rolled back to 8 before the throw.
        var count = _sessionsPerHost.AddOrUpdate(host.Host.Id, 1, (_, n) => n + 1);
        if (count > 8)
        {
            _sessionsPerHost.AddOrUpdate(host.Host.Id, 0, (_, n) => Math.Max(0, n - 1));
            throw new InvalidOperationException("Too many terminal sessions are open for this host.");
        }

        var sessionId = Guid.NewGuid();
        var cols = TerminalLimits.ClampCols(request.Cols);
        var rows = TerminalLimits.ClampRows(request.Rows);
        var mode = request.Mode;
        var command = request.Command.Trim();
        var expires = DateTime.UtcNow.Add(TerminalLimits.TicketTtl);

        var session = new TerminalSession
        {
            SessionId = sessionId,
            IdHost = host.Host.Id,
            IdAgent = host.Host.IdAgent,
            Command = command,
            Mode = mode,
            OperatorUserId = operatorUserId,
            Cols = cols,
            Rows = rows,
        };
        // The session is registered before the agent is contacted, so agent replies for this id
        // can already be routed.
        _sessions[sessionId] = session;

        // This draft carries the session data to the store. Issue builds its own record with the
        // real hash and ignores TicketHash here.
        var draft = new TerminalTicketRecord
        {
            SessionId = sessionId,
            IdHost = host.Host.Id,
            IdAgent = host.Host.IdAgent,
            Command = command,
            Mode = mode,
            OperatorUserId = operatorUserId,
            TicketHash = "",
            ExpiresAtUtc = expires,
            Cols = cols,
            Rows = rows,
        };

        // Only the plain ticket goes back to the caller, while the store keeps the hash.
        var (ticket, _) = _tickets.Issue(draft);

        try
        {
            await channel.SendAsync(
                    TerminalFrame.OpenSession(sessionId, command, mode, cols, rows),
                    ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // A failed send rolls back the session and its host slot. The issued ticket then finds
            // no session in BindBrowserAsync.
            RemoveSession(sessionId);
            throw new InvalidOperationException("Could not open a terminal session on the host agent.");
        }

        // This timer is fire-and-forget. After the ticket lifetime, a session that still has no
        // browser is closed with reason ticket_expired.
        _ = Task.Delay(TerminalLimits.TicketTtl).ContinueWith(
            t =>
            {
                if (_sessions.TryGetValue(sessionId, out var pending) && pending.BrowserSocket is null)
                    CloseSession(sessionId, "ticket_expired");
            },
            TaskScheduler.Default);

        _logger.LogInformation(
            "Terminal session opened (sessionId={SessionId}, hostId={HostId}, agentId={AgentId}, mode={Mode}, operator={Operator})",
            sessionId,
            host.Host.Id,
            host.Host.IdAgent,
            TerminalSessionModeJsonConverter.ToSnake(mode),
            operatorUserId);

        return new OpenCloudHostTerminalResponse
        {
            SessionId = sessionId,
            Ticket = ticket,
            WsPath = AlreLioApiRoutes.Route("/management/terminal/ws"),
            ExpiresAt = expires,
        };
    }

    /// <summary>
    /// Runs for the lifetime of one browser socket and allows only one browser per session. It
    /// reads whole messages, drops frames addressed to another session and forwards the rest. Any
    /// way out of the loop ends in the session being closed.
    /// </summary>
    public async Task BindBrowserAsync(TerminalTicketRecord ticket, WebSocket browser, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ticket);
        ArgumentNullException.ThrowIfNull(browser);

        if (!_sessions.TryGetValue(ticket.SessionId, out var session) || session.IsClosed)
            throw new InvalidOperationException("Terminal session is no longer available.");

        if (session.BrowserSocket is not null)
            throw new InvalidOperationException("Terminal session already has a browser connection.");

        session.BrowserSocket = browser;
        session.Touch();

        var receiveBuffer = new byte[64 * 1024];
        try
        {
            // The loop also stops when another path marks the session closed, once the current
            // receive returns.
            while (!ct.IsCancellationRequested && browser.State == WebSocketState.Open && !session.IsClosed)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await browser.ReceiveAsync(new ArraySegment<byte>(receiveBuffer), ct)
                        .ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        CloseSession(session.SessionId, "browser_closed");
                        return;
                    }

                    ms.Write(receiveBuffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                session.Touch();
                var json = Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
                var frame = JsonSerializer.Deserialize(json, TerminalJsonContext.Default.TerminalFrame);
                if (frame is null)
                    continue;

                // Frames carrying a different non-empty session id are ignored, while pings and
                // frames without an id are forwarded for this session.
                if (!string.Equals(frame.Type, "ping", StringComparison.Ordinal) &&
                    frame.SessionId != Guid.Empty &&
                    frame.SessionId != session.SessionId)
                {
                    continue;
                }

                await ForwardBrowserFrameAsync(session, frame, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // shutdown
        }
        catch (WebSocketException)
        {
            CloseSession(session.SessionId, "browser_closed");
        }
        finally
        {
            // CloseSession is skipped when the session is already closed, so closes from the other
            // paths are not repeated.
            if (!session.IsClosed)
                CloseSession(session.SessionId, "browser_closed");
        }
    }

    /// <summary>
    /// Runs once per agent connection. The linked token stops the loop on either caller
    /// cancellation or disposal of the channel, for example when the registry replaces it.
    /// </summary>
    public async Task HandleAgentChannelAsync(TerminalAgentChannel channel, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(channel);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, channel.Aborted);
        var token = linked.Token;

        try
        {
            while (!token.IsCancellationRequested && channel.IsOpen)
            {
                var frame = await channel.ReceiveAsync(token).ConfigureAwait(false);
                if (frame is null)
                    break;

                // Agent pings are answered on the same channel and never reach a browser.
                if (string.Equals(frame.Type, "ping", StringComparison.Ordinal))
                {
                    await channel.SendAsync(TerminalFrame.Pong(frame.SessionId), token).ConfigureAwait(false);
                    continue;
                }

                if (frame.SessionId == Guid.Empty || !_sessions.TryGetValue(frame.SessionId, out var session))
                    continue;

                // A frame is routed only if its session belongs to this agent, so one agent cannot
                // write into another agent's session.
                if (session.IdAgent != channel.AgentId)
                    continue;

                // An agent-side close is forwarded to the browser and then removed directly.
                // Because CloseSession is bypassed, no close_session frame is echoed back to the
                // agent.
                if (string.Equals(frame.Type, "session_closed", StringComparison.Ordinal))
                {
                    await ForwardAgentFrameAsync(session, frame, token).ConfigureAwait(false);
                    session.MarkClosed();
                    RemoveSession(session.SessionId);
                    continue;
                }

                await ForwardAgentFrameAsync(session, frame, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // shutdown
        }
        catch (WebSocketException)
        {
            // agent went away
        }
        finally
        {
            // When the agent connection ends for any reason, every session on that agent is
            // closed.
            CloseAllForAgent(channel.AgentId, "agent_disconnected");
        }
    }

    /// <summary>
    /// Has no effect for unknown or already closed sessions. Otherwise it notifies the agent and
    /// closes the browser without awaiting either. The session leaves the dictionary only after the
    /// browser close has run.
    /// </summary>
    public void CloseSession(Guid sessionId, string? reason = null)
    {
        if (!_sessions.TryGetValue(sessionId, out var session) || session.IsClosed)
            return;

        // Marking the session closed first makes later calls return at the check above and ends
        // the browser loop.
        session.MarkClosed();

        if (_channels.TryGet(session.IdAgent, out var channel) && channel is not null && channel.IsOpen)
        {
            _ = channel.SendAsync(TerminalFrame.CloseSession(sessionId, reason), CancellationToken.None);
        }

        _ = CloseBrowserThenRemoveAsync(session, reason);

        _logger.LogInformation(
            "Terminal session closed (sessionId={SessionId}, reason={Reason})",
            sessionId,
            reason ?? "closed");
    }

    private async Task CloseBrowserThenRemoveAsync(TerminalSession session, string? reason)
    {
        try
        {
            await CloseBrowserAsync(session, reason).ConfigureAwait(false);
        }
        finally
        {
            // Removal runs even if closing the browser throws, so the host slot is always
            // released.
            RemoveSession(session.SessionId);
        }
    }

    private async Task ForwardBrowserFrameAsync(
        TerminalSession session,
        TerminalFrame frame,
        CancellationToken ct)
    {
        // If the agent is gone, browser input cannot be delivered, so the session is torn down.
        if (!_channels.TryGet(session.IdAgent, out var channel) || channel is null || !channel.IsOpen)
        {
            CloseSession(session.SessionId, "agent_disconnected");
            return;
        }

        // Browser frames are rebuilt with the session's own id, never the id the browser sent.
        // Missing stdin data becomes an empty payload, resize values are clamped, and unlisted
        // types give null and are dropped.
        var forwarded = frame.Type switch
        {
            "stdin" => TerminalFrame.Stdin(
                session.SessionId,
                frame.DecodeData() ?? Array.Empty<byte>()),
            "resize" => TerminalFrame.Resize(
                session.SessionId,
                TerminalLimits.ClampCols(frame.Cols),
                TerminalLimits.ClampRows(frame.Rows)),
            "close_session" => TerminalFrame.CloseSession(session.SessionId, frame.Reason),
            "ping" => TerminalFrame.Ping(session.SessionId),
            _ => null,
        };

        if (forwarded is null)
            return;

        // The session keeps the latest clamped size.
        if (string.Equals(forwarded.Type, "resize", StringComparison.Ordinal))
        {
            session.Cols = TerminalLimits.ClampCols(forwarded.Cols);
            session.Rows = TerminalLimits.ClampRows(forwarded.Rows);
        }

        // The browser's close request reaches the agent first, and the local teardown follows.
        if (string.Equals(forwarded.Type, "close_session", StringComparison.Ordinal))
        {
            await channel.SendAsync(forwarded, ct).ConfigureAwait(false);
            CloseSession(session.SessionId, "browser_closed");
            return;
        }

        // Browser pings are answered here with a pong and are not sent to the agent.
        if (string.Equals(forwarded.Type, "ping", StringComparison.Ordinal))
        {
            await SendBrowserAsync(session, TerminalFrame.Pong(session.SessionId), ct).ConfigureAwait(false);
            return;
        }

        await channel.SendAsync(forwarded, ct).ConfigureAwait(false);
    }

    private async Task ForwardAgentFrameAsync(
        TerminalSession session,
        TerminalFrame frame,
        CancellationToken ct)
    {
        // Agent output that arrives before a browser binds, or after it disconnects, is discarded
        // rather than buffered.
        if (session.BrowserSocket is null || session.BrowserSocket.State != WebSocketState.Open)
            return;

        // Every case, including unknown types, yields the incoming frame unchanged.
        var forwarded = frame.Type switch
        {
            "stdout" => frame,
            "stderr" => frame,
            "session_closed" => frame,
            "pong" => frame,
            _ => frame,
        };

        await SendBrowserAsync(session, forwarded, ct).ConfigureAwait(false);
    }

    private static async Task SendBrowserAsync(
        TerminalSession session,
        TerminalFrame frame,
        CancellationToken ct)
    {
        var socket = session.BrowserSocket;
        if (socket is null || socket.State != WebSocketState.Open)
            return;

        var json = JsonSerializer.Serialize(frame, TerminalJsonContext.Default.TerminalFrame);
        var payload = Encoding.UTF8.GetBytes(json);
        // A send that starts while the socket is still open waits its turn behind any other writer
        // on this session.
        await session.BrowserSendGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await socket.SendAsync(payload, WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
        }
        finally
        {
            session.BrowserSendGate.Release();
        }
    }

    private static async Task CloseBrowserAsync(TerminalSession session, string? reason)
    {
        var socket = session.BrowserSocket;
        if (socket is null)
            return;

        try
        {
            if (socket.State == WebSocketState.Open)
            {
                // The browser receives a session_closed frame with the reason before the close
                // handshake, and errors from either step are swallowed.
                await SendBrowserAsync(
                        session,
                        TerminalFrame.SessionClosed(session.SessionId, null, reason),
                        CancellationToken.None)
                    .ConfigureAwait(false);
                await socket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        reason ?? "closed",
                        CancellationToken.None)
                    .ConfigureAwait(false);
            }
        }
        catch
        {
            // browser already gone
        }
    }

    private void CloseAllForAgent(Guid agentId, string reason)
    {
        // The matching ids are copied into a list first, because CloseSession leads to removals
        // from the dictionary being enumerated.
        foreach (var sessionId in _sessions.Values.Where(s => s.IdAgent == agentId).Select(s => s.SessionId).ToList())
            CloseSession(sessionId, reason);
    }

    private void RemoveSession(Guid sessionId)
    {
        // TryRemove lets only one caller proceed, so the slot release and gate disposal happen
        // once per session.
        if (!_sessions.TryRemove(sessionId, out var session))
            return;

        _sessionsPerHost.AddOrUpdate(session.IdHost, 0, (_, n) => Math.Max(0, n - 1));
        session.MarkClosed();
        session.BrowserSendGate.Dispose();
    }
}
