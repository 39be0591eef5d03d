using System.Text.Json.Serialization;

namespace AlreLio.Shared.Api.Terminal;

/// <summary>
/// Request to mint a one-shot WebSocket ticket for an operator-initiated host shell session.
/// Body sent to <c>POST /v1/api/hosts/{id}/terminal</c>.
/// </summary>
public sealed class OpenCloudHostTerminalRequest
{
    /// <summary>
    /// The command is clamped and checked server-side against TerminalLimits.ValidateCommand, which
    /// allows up to 8192 characters.
    /// </summary>
    [JsonPropertyName("command")]
    public required string Command { get; init; }

    /// <summary>Operator panel columns 20..500; clamped server-side. Null → 80.</summary>
    [JsonPropertyName("cols")]
    public int? Cols { get; init; }

    /// <summary>Operator panel rows 5..200; clamped server-side. Null → 24.</summary>
    [JsonPropertyName("rows")]
    public int? Rows { get; init; }

    /// <summary>
    /// Defaults to <see cref="TerminalSessionMode.Interactive"/> so callers that predate the
    /// command-list concept keep the current interactive-login behavior.
    /// </summary>
    [JsonPropertyName("mode")]
    public TerminalSessionMode Mode { get; init; } = TerminalSessionMode.Interactive;
}

/// <summary>
/// Ticket, WsPath and SessionId together let the operator open the WebSocket. The ticket lifetime
/// matches TerminalLimits.TicketTtl.
/// </summary>
public sealed class OpenCloudHostTerminalResponse
{
    [JsonPropertyName("session_id")]
    public Guid SessionId { get; init; }

    /// <summary>Single-use, ~60s TTL.</summary>
    [JsonPropertyName("ticket")]
    public required string Ticket { get; init; }

    /// <summary>Operator-side WebSocket path, e.g. <c>/v1/api/terminal/session?ticket=...</c></summary>
    [JsonPropertyName("ws_path")]
    public required string WsPath { get; init; }

    /// <summary>
    /// This is serialized as a DateTime; whether it is UTC depends on the Kind set by the producer.
    /// </summary>
    [JsonPropertyName("expires_at")]
    public DateTime ExpiresAt { get; init; }
}

/// <summary>
/// Single JSON envelope used for all WebSocket messages on the agent and operator half-ends.
/// Encoded as UTF-8 text per WebSocket text message:
/// <list type="bullet">
/// <item><c>stdout</c>/<c>stderr</c> carry base64 PTY bytes.</item>
/// <item><c>stdin</c> carries base64 keystroke bytes.</item>
/// <item><c>resize</c> sets PTY cols/rows.</item>
/// <item><c>session_closed</c> carries optional exit code (null = unknown).</item>
/// <item><c>ping</c> / <c>pong</c> liveness probes.</item>
/// <item><c>open_session</c> / <c>close_session</c> open a session with command, mode and PTY
/// size, or close it with an optional reason.</item>
/// </list>
/// </summary>
public sealed class TerminalFrame
{
    /// <summary>
    /// Type values are compared as raw strings on both half-ends, so renaming any constant breaks
    /// the wire contract.
    /// </summary>
    public const string TypeOpenSession = "open_session";
    public const string TypeCloseSession = "close_session";
    public const string TypeStdin = "stdin";
    public const string TypeStdout = "stdout";
    public const string TypeStderr = "stderr";
    public const string TypeResize = "resize";
    public const string TypeSessionClosed = "session_closed";
    public const string TypePing = "ping";
    public const string TypePong = "pong";

    /// <summary>
    /// Type decides which optional fields are meaningful; the others stay null and are still
    /// serialized as null.
    /// </summary>
    [JsonPropertyName("type")]
    public required string Type { get; init; }

    [JsonPropertyName("session_id")]
    public Guid SessionId { get; init; }

    /// <summary>
    /// Command line to spawn for the new PTY. Carried on <c>open_session</c>.
    /// </summary>
    [JsonPropertyName("command")]
    public string? Command { get; init; }

    /// <summary>
    /// Session mode requested on <c>open_session</c>. See <see cref="TerminalSessionMode"/>.
    /// </summary>
    [JsonPropertyName("mode")]
    public TerminalSessionMode? Mode { get; init; }

    /// <summary>
    /// PTY columns. Carried on <c>open_session</c> and on every <c>resize</c> frame. Values
    /// outside <see cref="TerminalLimits.MinCols"/> / <see cref="TerminalLimits.MaxCols"/>
    /// are clamped by <see cref="TerminalLimits.ClampCols"/>.
    /// </summary>
    [JsonPropertyName("cols")]
    public int? Cols { get; init; }

    /// <summary>PTY rows. See <see cref="Cols"/>.</summary>
    [JsonPropertyName("rows")]
    public int? Rows { get; init; }

    /// <summary>Base64 of keystroke / stdout / stderr bytes.</summary>
    [JsonPropertyName("data_base64")]
    public string? DataBase64 { get; init; }

    /// <summary><c>session_closed</c> frames carry the process exit code when known.</summary>
    [JsonPropertyName("exit_code")]
    public int? ExitCode { get; init; }

    /// <summary>Optional human-readable close reason ("idle_timeout", etc.). Diagnostic only.</summary>
    [JsonPropertyName("reason")]
    public string? Reason { get; init; }

    /// <summary>
    /// Callers should pass cols and rows already clamped, because this factory stores them
    /// unchanged.
    /// </summary>
    public static TerminalFrame OpenSession(Guid sessionId, string command, TerminalSessionMode mode, int cols, int rows) =>
        new() { Type = TypeOpenSession, SessionId = sessionId, Command = command, Mode = mode, Cols = cols, Rows = rows };

    public static TerminalFrame CloseSession(Guid sessionId, string? reason = null) =>
        new() { Type = TypeCloseSession, SessionId = sessionId, Reason = reason };

    /// <summary>
    /// Each chunk becomes its own frame. Base64 grows the payload by about a third: 3 bytes become
    /// 4 characters.
    /// </summary>
    public static TerminalFrame Stdin(Guid sessionId, ReadOnlySpan<byte> data) =>
        new() { Type = TypeStdin, SessionId = sessionId, DataBase64 = Convert.ToBase64String(data) };

    public static TerminalFrame Stdout(Guid sessionId, ReadOnlySpan<byte> data) =>
        new() { Type = TypeStdout, SessionId = sessionId, DataBase64 = Convert.ToBase64String(data) };

    public static TerminalFrame Stderr(Guid sessionId, ReadOnlySpan<byte> data) =>
        new() { Type = TypeStderr, SessionId = sessionId, DataBase64 = Convert.ToBase64String(data) };

    public static TerminalFrame Resize(Guid sessionId, int cols, int rows) =>
        new() { Type = TypeResize, SessionId = sessionId, Cols = cols, Rows = rows };

    public static TerminalFrame SessionClosed(Guid sessionId, int? exitCode, string? reason = null) =>
        new() { Type = TypeSessionClosed, SessionId = sessionId, ExitCode = exitCode, Reason = reason };

    /// <summary>
    /// <paramref name="sessionId"/> defaults to <see cref="Guid.Empty"/> for a bare
    /// liveness probe that is not tied to a session.
    /// </summary>
    public static TerminalFrame Ping(Guid sessionId = default) =>
        new() { Type = TypePing, SessionId = sessionId };

    /// <summary>See <see cref="Ping"/> for the <paramref name="sessionId"/> default rationale.</summary>
    public static TerminalFrame Pong(Guid sessionId = default) =>
        new() { Type = TypePong, SessionId = sessionId };

    /// <summary>Decoded bytes from a stdin/stdout/stderr frame. Returns null when no data is present.</summary>
    public byte[]? DecodeData() =>
        string.IsNullOrEmpty(DataBase64) ? null : Convert.FromBase64String(DataBase64);
}

/// <summary>Wire and policy limits for operator host terminals.</summary>
public static class TerminalLimits
{
    /// <summary>
    /// This is measured in UTF-16 chars, not bytes or code points.
    /// </summary>
    public const int MaxCommandLength = 8192;

    public const int DefaultCols = 80;
    public const int DefaultRows = 24;

    /// <summary>
    /// Inclusive PTY size bounds. Sizes outside this range are clamped rather than rejected.
    /// </summary>
    public const int MinCols = 20;
    public const int MaxCols = 500;
    public const int MinRows = 5;
    public const int MaxRows = 200;

    /// <summary>
    /// The TTL is enforced by whatever redeems the ticket, not by this type.
    /// </summary>
    public static readonly TimeSpan TicketTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Whether idle time counts input, output or both is up to the session host.
    /// </summary>
    public static readonly TimeSpan IdleTimeout = TimeSpan.FromMinutes(30);

    /// <summary>Maximum concurrent terminal sessions per host.</summary>
    public const int MaxSessionsPerHost = 8;

    /// <summary>Maximum concurrent terminal sessions per agent.</summary>
    public const int MaxSessionsPerAgent = 16;

    /// <summary>
    /// The result is an operator-facing error text, or null when the command is valid.
    /// Whitespace-only commands are rejected.
    /// </summary>
    public static string? ValidateCommand(string? command)
    {
        if (string.IsNullOrWhiteSpace(command))
            return "Command is required.";
        if (command.Length > MaxCommandLength)
            return $"Command must be at most {MaxCommandLength} characters.";
        return null;
    }

    /// <summary>
    /// Clamp incoming PTY width to <see cref="MinCols"/>..<see cref="MaxCols"/>. Null falls
    /// back to <see cref="DefaultCols"/>.
    /// </summary>
    public static int ClampCols(int? cols) =>
        Math.Clamp(cols ?? DefaultCols, MinCols, MaxCols);

    /// <summary>
    /// Clamp incoming PTY height to <see cref="MinRows"/>..<see cref="MaxRows"/>.
    /// See <see cref="ClampCols"/>.
    /// </summary>
    public static int ClampRows(int? rows) =>
        Math.Clamp(rows ?? DefaultRows, MinRows, MaxRows);
}
