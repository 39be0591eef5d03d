/*
 * Appends one JSON object per line to a fixed log file. Each entry carries a fixed session id, the
 * caller's run and hypothesis ids, a location, a message, optional data and a Unix-millisecond
 * timestamp.
 */
using System.Text.Json;

namespace AlreLio.Shared.Diagnostics;

/// <summary>Appends NDJSON lines for debug-session instrumentation.</summary>
public static class DebugSessionLog
{
    private const string LogPath = "/home/example-user/sample-project/alrelio/.cursor/debug-3e90a8.log";

    public static void Write(string hypothesisId, string location, string message, object? data = null, string runId = "pre-fix")
    {
        try
        {
            var payload = JsonSerializer.Serialize(new
            {
                sessionId = "3e90a8",
                runId,
                hypothesisId,
                location,
                message,
                data,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
            // Any failure here, such as a missing directory, is swallowed, so writing the log
            // never throws to the caller.
            File.AppendAllText(LogPath, payload + Environment.NewLine);
        }
        catch
        {
        }
    }
}
