/*
 * Models the frames of a task stream as three sealed records sharing one abstract base, so a
 * consumer can switch on the frame type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// One frame on <c>GET /api/management/clients/{clientId}/tasks/{taskId}/stream</c>.
/// </summary>
public abstract record AlreLioTaskStreamMessage;

public sealed record AlreLioTaskStreamLogLine(int Sequence, string Kind, string Text) : AlreLioTaskStreamMessage;

/// <summary>
/// ErrorMessage may be null.
/// </summary>
public sealed record AlreLioTaskStreamStatus(string Status, string? ErrorMessage) : AlreLioTaskStreamMessage;

/// <summary>
/// Carries no data.
/// </summary>
public sealed record AlreLioTaskStreamKeepAlive : AlreLioTaskStreamMessage;
