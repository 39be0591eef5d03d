namespace AlreLio.Shared.Persistence.Domain;

/// <summary>
/// Result returned by the admin registration refresh endpoint.
/// </summary>
/// <param name="DomainId">Linked domain primary key.</param>
/// <param name="TaskId">Queued registry task ID.</param>
public sealed record StartDomainRegistrationRefreshResult(
    Guid DomainId,
    Guid TaskId);

/// <summary>
/// Conflict raised when a supported domain already has an active registration refresh task.
/// </summary>
public sealed class DomainRegistrationRefreshConflictException(string message)
    : InvalidOperationException(message);

/// <summary>
/// Conflict raised when a domain already has an active registrar contacts-ack task.
/// </summary>
public sealed class DomainRegistrationContactsAcknowledgeConflictException(string message)
    : InvalidOperationException(message);
