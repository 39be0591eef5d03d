/*
 * Turns task stream messages into server-sent events. ToPayload and EventName map each message
 * kind to a JSON payload and an event name. WriteSseEventAsync writes the "event:" and "data:"
 * lines, then flushes so the client sees each event right away. Keep-alives are written as SSE
 * comment lines, not as events.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using AlreLio.Api.Auth;
using AlreLio.Configuration.Json;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AlreLio.Api.Endpoints.Management;

internal static class TaskLogStreamWriter
{
    internal static async Task WriteSseEventAsync(HttpResponse response, string eventName, TaskLogLineResponse? line, TaskLogStreamStatusResponse? status, CancellationToken ct)
    {
        // A line takes precedence over a status; when both are null the data is an empty JSON
        // object, so a keep-alive routed here yields "{}".
        var json = line != null
            ? JsonSerializer.Serialize(line, AppJsonContext.Default.TaskLogLineResponse)
            : status != null
                ? JsonSerializer.Serialize(status, AppJsonContext.Default.TaskLogStreamStatusResponse)
                : "{}";
        await response.WriteAsync($"event: {eventName}\n", ct).ConfigureAwait(false);
        // The blank line after the data line ends the event; without it the client keeps buffering
        // and never dispatches it.
        await response.WriteAsync($"data: {json}\n\n", ct).ConfigureAwait(false);
        await response.Body.FlushAsync(ct).ConfigureAwait(false);
    }

    internal static async Task WriteKeepAliveAsync(HttpResponse response, CancellationToken ct)
    {
        // A line starting with a colon is an SSE comment that clients ignore, so it keeps the
        // connection active without firing an event.
        await response.WriteAsync(": keepalive\n\n", ct).ConfigureAwait(false);
        await response.Body.FlushAsync(ct).ConfigureAwait(false);
    }

    internal static (TaskLogLineResponse? Line, TaskLogStreamStatusResponse? Status) ToPayload(AlreLioTaskStreamMessage message)
    {
        // Any other message kind, including keep-alive, maps to (null, null).
        return message switch
        {
            AlreLioTaskStreamLogLine line => (new TaskLogLineResponse(line.Sequence, line.Kind, line.Text), null),
            AlreLioTaskStreamStatus status => (null, new TaskLogStreamStatusResponse(status.Status, status.ErrorMessage)),
            _ => (null, null)
        };
    }

    internal static string EventName(AlreLioTaskStreamMessage message) => message switch
    {
        AlreLioTaskStreamLogLine => "line",
        AlreLioTaskStreamStatus => "status",
        AlreLioTaskStreamKeepAlive => "keepalive",
        _ => "message"
    };

    internal static bool IsKeepAlive(AlreLioTaskStreamMessage message) => message is AlreLioTaskStreamKeepAlive;
}

public sealed record TaskLogStreamStatusResponse(string Status, string? ErrorMessage);
