/*
 * Reads stored domain registration rows without tracking and turns each into a
 * DomainRegistrationState with its open registration alarms. A single lookup loads alarms from its
 * own context through ToModelAsync. A batch lookup fetches all open alarms in one call to the
 * alarm query and hands each row's list to ToModel. ToModel shows only the "unsupported" kind and
 * hides the check error when a row records an informational unsupported outcome.
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Domain;

/// <summary>
/// Loads persisted domain registration snapshots and their associated operator alarms.
/// </summary>
public sealed class DomainRegistrationStateQuery : IDomainRegistrationStateQuery
{
    /// <summary>
    /// Each call opens and disposes its own context from this factory, so no context is shared
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly IOperatorAlarmQuery _alarmQuery;

    public DomainRegistrationStateQuery(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IOperatorAlarmQuery alarmQuery)
    {
        _dbFactory = dbFactory;
        _alarmQuery = alarmQuery;
    }

    public async Task<DomainRegistrationState?> FindByDomainIdAsync(
        Guid domainId,
        CancellationToken ct = default)
    {
        // An empty id is rejected before any database work.
        if (domainId == Guid.Empty)
        {
            throw new ArgumentException("domainId is required.", nameof(domainId));
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Include is required because ToModel reads row.DNSDomain.DNSName.
        var row = await db.DomainRegistrationStates
            .AsNoTracking()
            .Include(s => s.DNSDomain)
            .FirstOrDefaultAsync(s => s.IdDNSDomain == domainId, ct)
            .ConfigureAwait(false);

        if (row is null)
        {
            return null;
        }

        return await ToModelAsync(row, db, DateTime.UtcNow, ct).ConfigureAwait(false);
    }

    public async Task<IReadOnlyDictionary<Guid, DomainRegistrationState>> ListByDomainIdsAsync(
        IReadOnlyCollection<Guid> domainIds,
        CancellationToken ct = default)
    {
        // An empty request returns an empty dictionary without opening a context.
        if (domainIds.Count == 0)
        {
            return new Dictionary<Guid, DomainRegistrationState>();
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var rows = await db.DomainRegistrationStates
            .AsNoTracking()
            .Include(s => s.DNSDomain)
            .Where(s => domainIds.Contains(s.IdDNSDomain))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var utcNow = DateTime.UtcNow;
        // Alarms are requested for every id, but only ids that have a row end up in the result.
        var alarmsByDomain = await _alarmQuery.ListOpenByResourceIdsAsync(
                "dns_domain",
                domainIds,
                "domain_registration",
                ct)
            .ConfigureAwait(false);

        var result = new Dictionary<Guid, DomainRegistrationState>();
        foreach (var row in rows)
        {
            // A domain with no open alarms gets an empty list.
            alarmsByDomain.TryGetValue(row.IdDNSDomain, out var openAlarms);
            // Indexer assignment means a repeated IdDNSDomain overwrites the earlier entry.
            result[row.IdDNSDomain] = ToModel(row, openAlarms ?? [], utcNow);
        }

        return result;
    }

    public Task<DomainRegistrationAttentionSummary> GetAttentionSummaryAsync(
        CancellationToken ct = default) =>
        _alarmQuery.GetDomainRegistrationAttentionSummaryAsync(ct);

    internal static async Task<DomainRegistrationState> ToModelAsync(
        DomainRegistrationStateEntity row,
        AlreLioDbContext db,
        DateTime utcNow,
        CancellationToken ct = default)
    {
        // Matches the same resource type, source kind and open status as the batch alarm query,
        // ordered by Severity.
        var alarms = await db.OperatorAlarms
            .AsNoTracking()
            .Where(a =>
                a.ResourceType == "dns_domain"
                && a.ResourceId == row.IdDNSDomain
                && a.SourceKind == "domain_registration"
                && a.StatusKind == "open")
            .OrderBy(a => a.Severity)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return ToModel(
            row,
            alarms.Select(a => new OperatorAlarm(
                    a.Id,
                    a.ResourceType,
                    a.ResourceId,
                    a.ResourceLabel,
                    a.AlarmKind,
                    a.SourceKind,
                    a.StatusKind,
                    a.Severity,
                    a.OpenedAtUtc,
                    a.ResolvedAtUtc,
                    a.ResolvedByUserId))
                .ToArray(),
            utcNow);
    }

    internal static DomainRegistrationState ToModel(
        DomainRegistrationStateEntity row,
        IReadOnlyList<OperatorAlarm> openAlarms,
        DateTime utcNow)
    {
        var contacts = DomainRegistrationContactsSnapshot.FromJson(row.ContactsSnapshotJson);

        const string informationalUnsupportedAlarmKind = "unsupported";

        // Kinds are deduplicated ordinally, so two open "expiring" alarms produce one "expiring"
        // entry.
        var logicalKinds = openAlarms
            .Select(a => a.AlarmKind)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        // Example: open kinds ["expiring", "contacts_changed"] on an informational unsupported row
        // become just ["unsupported"].
        if (DomainRegistrationLookupErrors.IsInformationalUnsupportedOutcome(
                row.LastCheckedAtUtc,
                row.NextCheckAtUtc,
                row.LastCheckError))
        {
            logicalKinds.RemoveAll(k =>
                !string.Equals(k, informationalUnsupportedAlarmKind, StringComparison.Ordinal));

            if (!logicalKinds.Contains(informationalUnsupportedAlarmKind))
            {
                logicalKinds.Add(informationalUnsupportedAlarmKind);
            }
        }

        // Taken from openAlarms rather than logicalKinds, so the id is still reported when that
        // kind was removed above.
        var contactsChangedAlarmId = openAlarms
            .FirstOrDefault(a =>
                string.Equals(a.AlarmKind, "contacts_changed", StringComparison.Ordinal))
            ?.Id;

        // The same condition as above hides the stored error, which would otherwise surface as a
        // failure.
        var visibleCheckError = DomainRegistrationLookupErrors.IsInformationalUnsupportedOutcome(
            row.LastCheckedAtUtc,
            row.NextCheckAtUtc,
            row.LastCheckError)
            ? null
            : row.LastCheckError;

        return new DomainRegistrationState(
            row.Id,
            row.IdDNSDomain,
            row.DNSDomain.DNSName,
            row.RegistrarName,
            row.ExpiresAtUtc,
            row.TransferLockKind,
            contacts.Contacts,
            logicalKinds.ToArray(),
            contactsChangedAlarmId,
            row.LastCheckedAtUtc,
            visibleCheckError,
            row.NextCheckAtUtc);
    }
}
