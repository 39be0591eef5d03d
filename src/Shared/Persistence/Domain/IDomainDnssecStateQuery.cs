/*
 * Declares DNSSEC state lookups by domain id: one id yields a nullable state, and a collection of
 * ids yields a dictionary keyed by domain id, so a batch takes one call instead of one per domain.
 */
using AlreLio.Data.Persistence.Domain;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>Implemented by <see cref="DomainDnssecStateQuery" />.</summary>
public interface IDomainDnssecStateQuery
{
    Task<DomainDnssecState?> FindByDomainIdAsync(Guid domainId, CancellationToken ct = default);
    Task<IReadOnlyDictionary<Guid, DomainDnssecState>> ListByDomainIdsAsync(IReadOnlyCollection<Guid> domainIds, CancellationToken ct = default);
}
