using System;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Display-oriented agent connectivity summary.
/// </summary>
public static class AgentConnectivityStatus
{
    public const string New = "new";
    public const string SetupFailed = "setup_failed";
    public const string Enrolled = "enrolled";
    public const string Running = "running";
    public const string NoHeartbeat = "no_heartbeat";
    public const string Error = "error";

    /// <summary>
    /// Resolves the connection state from durable markers only.
    /// No credential means New (or SetupFailed when setup failed).
    /// </summary>
    public static string Resolve(
        bool hasActiveCredential,
        bool setupFailed,
        DateTime? lastSeenAtUtc,
        TimeSpan runningThreshold,
        DateTime? utcNow = null)
    {
        // Credential absence takes precedence over heartbeat data, so a stale last-seen time never
        // shows as Running.
        if (!hasActiveCredential)
            return setupFailed ? SetupFailed : New;

        // A credential with no recorded heartbeat yet counts as Enrolled, not NoHeartbeat.
        if (!lastSeenAtUtc.HasValue)
            return Enrolled;

        var now = utcNow ?? DateTime.UtcNow;
        var age = now - lastSeenAtUtc.Value;
        // Boundary is inclusive: with a 5 minute threshold, a heartbeat exactly 5 minutes old is
        // still Running. A future last-seen time gives a negative age and also reads Running.
        return age <= runningThreshold ? Running : NoHeartbeat;
    }
}
