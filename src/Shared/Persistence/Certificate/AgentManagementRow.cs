using System;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Summary row for the agent management list view. Carries enough data to
/// distinguish operator status from separate durable connectivity markers
/// without requiring a second query per row.
/// </summary>
public sealed class AgentManagementRow
{
    public Guid Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string? Description { get; init; }

    /// <summary>
    /// Operator-set access status, kept separate from the connectivity markers below.
    /// </summary>
    public AgentAccessStatus Status { get; init; }

    public DateTime CreatedAtUtc { get; init; }

    /// <summary>
    /// Null when no heartbeat has been recorded; passed to AgentConnectivityStatus.Resolve as
    /// lastSeenAtUtc.
    /// </summary>
    public DateTime? LastSeenAtUtc { get; init; }

    public string? LastSeenIp { get; init; }

    public bool HasActiveCredential { get; init; }

    /// <summary>
    /// A non-null value is the setupFailed marker used when no active credential exists.
    /// </summary>
    public DateTime? SetupFailedAtUtc { get; init; }

    /// <summary>
    /// Reflects the existence of at least one open operational issue.
    /// </summary>
    public bool HasOperationalIssues { get; init; }
}
