/*
 * Loads DNSSEC monitoring state rows for domains from a fresh, non-tracking database context and
 * projects them into DomainDnssecState read models. The single lookup fetches open alarms through
 * the same context inside ToModelAsync. The batch lookup asks IOperatorAlarmQuery for the open
 * alarms of all requested domains in one call. Both paths end in ToModel, which computes the
 * attention classification from the row.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Read-model implementation of <see cref="IDomainDnssecStateQuery"/>
/// operating against the operational database.
/// </summary>
public sealed class DomainDnssecStateQuery : IDomainDnssecStateQuery
{
    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
    private readonly IOperatorAlarmQuery alarmQuery;

    public DomainDnssecStateQuery(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IOperatorAlarmQuery alarmQuery)
    {
        this.dbFactory = dbFactory;
        this.alarmQuery = alarmQuery;
    }

    public async Task<DomainDnssecState?> FindByDomainIdAsync(Guid domainId, CancellationToken ct = default)
    {
        // An empty Guid is rejected with an exception rather than treated as a lookup that finds
        // nothing.
        if (domainId == Guid.Empty)
        {
            throw new ArgumentException("domainId is required.", nameof(domainId));
        }

        // Each call creates and disposes its own context, so the class keeps no per-request state
        // and concurrent calls never share a context.
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // DNSDomain is included because ToModel reads its DNSName. When the domain has no state
        // row, FirstOrDefaultAsync yields null and that null is returned as is.
        var row = await db.DomainDnssecStates.AsNoTracking()
            .Include(s => s.DNSDomain)
            .FirstOrDefaultAsync(s => s.IdDNSDomain == domainId, ct).ConfigureAwait(false);
        return row is null ? null : await ToModelAsync(row, db, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<Guid, DomainDnssecState>> ListByDomainIdsAsync(
        IReadOnlyCollection<Guid> domainIds,
        CancellationToken ct = default)
    {
        // An empty id set returns an empty dictionary without opening a context or calling the
        // alarm query.
        if (domainIds.Count == 0)
        {
            return new Dictionary<Guid, DomainDnssecState>();
        }

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var rows = await db.DomainDnssecStates.AsNoTracking()
            .Include(s => s.DNSDomain)
            .Where(s => domainIds.Contains(s.IdDNSDomain))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Batch-project open alarms for the DNSSEC alarms this query specifically surfaces.
        var alarmsByDomain = await alarmQuery.ListOpenByResourceIdsAsync(
                "dns_domain",
                domainIds,
                "domain_dnssec",
                ct)
            .ConfigureAwait(false);

        var result = new Dictionary<Guid, DomainDnssecState>();
        // Requested ids that have no state row produce no entry, so callers must read a missing
        // key as "no state".
        foreach (var row in rows)
        {
            // Domains with no open alarms are absent from alarmsByDomain, so alarms stays null and
            // an empty array is passed instead.
            alarmsByDomain.TryGetValue(row.IdDNSDomain, out var alarms);
            result[row.IdDNSDomain] = ToModel(row, alarms ?? Array.Empty<OperatorAlarm>());
        }

        return result;
    }

    internal static async Task<DomainDnssecState> ToModelAsync(
        DomainDnssecStateEntity row, AlreLioDbContext db, CancellationToken ct = default)
    {
        // Keeps only open alarms from the DNSSEC source for this domain, ordered by Severity. The
        // database query completes first, and the mapping to OperatorAlarm records runs in memory.
        var openAlarms = (await db.OperatorAlarms.AsNoTracking()
                .Where(a =>
                    a.ResourceType == "dns_domain"
                    && a.ResourceId == row.IdDNSDomain
                    && a.SourceKind == "domain_dnssec"
                    && a.StatusKind == "open")
                .OrderBy(a => a.Severity)
                .ToListAsync(ct)
                .ConfigureAwait(false))
            .Select(a => new OperatorAlarm(
                a.Id, a.ResourceType, a.ResourceId, a.ResourceLabel, a.AlarmKind,
                a.SourceKind, a.StatusKind, a.Severity, a.OpenedAtUtc,
                a.ResolvedAtUtc, a.ResolvedByUserId))
            .ToArray();
        return ToModel(row, openAlarms);
    }

    internal static DomainDnssecState ToModel(
        DomainDnssecStateEntity row,
        IReadOnlyList<OperatorAlarm> openAlarms)
    {
        // Attention is computed on every read from DnssecKind, LastCheckError and
        // LastCheckedAtUtc. row.DNSDomain must already be loaded, because its DNSName is copied
        // into the model.
        var attention = DomainDnssecAttentionClassifier.Classify(
            row.DnssecKind, row.LastCheckError, row.LastCheckedAtUtc);
        return new DomainDnssecState(
            row.Id,
            row.IdDNSDomain,
            row.DNSDomain.DNSName,
            row.DnssecKind,
            row.HasDnskey,
            row.HasDs,
            attention,
            row.LookupSourceKind,
            row.LastCheckedAtUtc,
            row.LastCheckError,
            row.NextCheckAtUtc);
    }
}
