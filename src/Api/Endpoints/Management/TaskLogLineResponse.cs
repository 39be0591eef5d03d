namespace AlreLio.Api.Endpoints.Management;

/// <summary>A single captured log line.</summary>
/// <param name="Sequence">Sequence number within the task.</param>
/// <param name="Kind">Log classification.</param>
/// <param name="Text">The log content.</param>
public sealed record TaskLogLineResponse(
    int Sequence,
    string Kind,
    string Text);
