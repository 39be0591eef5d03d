/*
 * Immutable records holding a domain's DNS name, optional email, and rollback revision.
 */
namespace AlreLio.Data.Persistence.Domain;

public sealed record DomainRowRollbackDto(string DNSName, string? Email, long DesiredStateRevision);

public sealed record DomainCreatePayloadDto(string DNSName, string? Email);
