/*
 * Declares a batch lookup that maps domain ids to their registrar provider links, returned as one
 * dictionary keyed by domain id.
 */
using AlreLio.Data.Persistence.Domain;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>Implemented by <see cref="DomainRegistrarProviderQuery" />.</summary>
public interface IDomainRegistrarProviderQuery
{
    Task<IReadOnlyDictionary<Guid, DomainRegistrarProviderLink>> ListByDomainIdsAsync(IReadOnlyCollection<Guid> domainIds, CancellationToken ct = default);
}
