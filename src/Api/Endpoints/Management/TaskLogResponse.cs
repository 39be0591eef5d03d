using System.Collections.Generic;

namespace AlreLio.Api.Endpoints.Management;

/// <summary>Log lines for a task.</summary>
/// <param name="Lines">The captured log lines.</param>
public sealed record TaskLogResponse(
    IReadOnlyList<TaskLogLineResponse> Lines);
