/*
 * Resolves the registrar provider linked to each domain in a set of domain ids. It uses one inner
 * join between domains and registrar providers on a fresh, non-tracking context. The result maps
 * each domain id to a link that carries the provider id, the provider type as its JSON string
 * value, the name and the environment kind.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Batch-resolves the registrar-provider link for a set of registered domains.
/// </summary>
public sealed class DomainRegistrarProviderQuery : IDomainRegistrarProviderQuery
{
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;

    public DomainRegistrarProviderQuery(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        this.dbFactory = dbFactory;
    }

    public async Task<IReadOnlyDictionary<Guid, DomainRegistrarProviderLink>> ListByDomainIdsAsync(
        IReadOnlyCollection<Guid> domainIds,
        CancellationToken ct = default)
    {
        // Empty input returns an empty map without opening a database context.
        if (domainIds.Count == 0)
        {
            return new Dictionary<Guid, DomainRegistrarProviderLink>();
        }

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Domains with no provider id, or whose provider id matches no provider row, are dropped
        // by the inner join. The nullable cast on p.Id makes the join key types match.
        var rows = await db.DNSDomains.AsNoTracking()
            .Where(d => domainIds.Contains(d.Id) && d.IdRegistrarProvider != null)
            .Join(
                db.RegistrarProviders.AsNoTracking(),
                d => d.IdRegistrarProvider,
                p => (Guid?)p.Id,
                (d, p) => new { DomainId = d.Id, Provider = p })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows.ToDictionary(
            x => x.DomainId,
            x => new DomainRegistrarProviderLink(
                x.DomainId,
                x.Provider.Id,
                RegistrarProviderTypeJsonConverter.ToJsonValue(x.Provider.ProviderType),
                x.Provider.Name,
                x.Provider.EnvironmentKind));
    }
}
