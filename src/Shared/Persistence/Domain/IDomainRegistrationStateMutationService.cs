/*
 * Declares one state change: acknowledging a contacts change on a domain's registration state,
 * passing the id of the user who resolved it.
 */
using AlreLio.Data.Persistence.Domain;
using AlreLio.Shared.Persistence;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>Implemented by <see cref="DomainRegistrationContactsAcknowledgeService" />.</summary>
public interface IDomainRegistrationStateMutationService
{
    Task AcknowledgeContactsChangeAsync(Guid domainId, string resolvedByUserId, CancellationToken ct = default);
}
