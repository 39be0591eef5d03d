namespace AlreLio.Shared.Persistence.Domain;

/// <summary>
/// Result returned by the admin DNSSEC refresh endpoint.
/// </summary>
/// <param name="DomainId">Linked domain primary key.</param>
/// <param name="TaskId">Queued registry task ID.</param>
public sealed record StartDomainDnssecRefreshResult(
    Guid DomainId,
    Guid TaskId);

/// <summary>
/// Conflict raised when a supported domain already has an active DNSSEC refresh task.
/// </summary>
public sealed class DomainDnssecRefreshConflictException(string message)
    : InvalidOperationException(message);
