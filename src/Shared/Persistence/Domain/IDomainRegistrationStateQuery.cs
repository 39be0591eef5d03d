/*
 * Declares registration state lookups by domain id, mirroring the DNSSEC state query: one id
 * yields a nullable state, and a collection of ids yields one dictionary keyed by domain id.
 */
using AlreLio.Data.Persistence.Domain;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>Implemented by <see cref="DomainRegistrationStateQuery" />.</summary>
public interface IDomainRegistrationStateQuery
{
    Task<DomainRegistrationState?> FindByDomainIdAsync(Guid domainId, CancellationToken ct = default);
    Task<IReadOnlyDictionary<Guid, DomainRegistrationState>> ListByDomainIdsAsync(IReadOnlyCollection<Guid> domainIds, CancellationToken ct = default);
}
