/*
 * Reads operator alarm rows from the database and turns them into OperatorAlarm models or rollup
 * counts. Each public method opens its own context from the injected factory, queries without
 * change tracking and disposes the context before returning. The class keeps no state beyond the
 * factory, so its methods can be called in any order. Filtering and ordering run in the database,
 * while grouping and counting by alarm kind run in memory on the fetched rows. Status, source and
 * kind values are compared as literal strings such as "open".
 */
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Domain;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace AlreLio.Data.Persistence;

public sealed class OperatorAlarmQuery : IOperatorAlarmQuery
{
    /// <summary>
    /// Contexts come from this factory one per call, so concurrent calls on one instance never
    /// share a context.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public OperatorAlarmQuery(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>List operator alarms matching optional resource and status filters.</summary>
    public async Task<IReadOnlyList<OperatorAlarm>> ListAsync(
        string? statusKind = null,
        string? resourceType = null,
        string? sourceKind = null,
        string? alarmKind = null,
        string? resourceLabelSearch = null,
        CancellationToken ct = default)
    {
        // The context is disposed when the method returns, after the rows have been materialised
        // and mapped.
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var q = db.OperatorAlarms.AsNoTracking().AsQueryable();
        // A null, empty or whitespace filter is skipped, so a call with no arguments returns every
        // alarm whatever its status.
        if (!string.IsNullOrWhiteSpace(statusKind))
        {
            q = q.Where(a => a.StatusKind == statusKind);
        }

        if (!string.IsNullOrWhiteSpace(resourceType))
        {
            q = q.Where(a => a.ResourceType == resourceType);
        }

        if (!string.IsNullOrWhiteSpace(sourceKind))
        {
            q = q.Where(a => a.SourceKind == sourceKind);
        }

        if (!string.IsNullOrWhiteSpace(alarmKind))
        {
            q = q.Where(a => a.AlarmKind == alarmKind);
        }

        if (!string.IsNullOrWhiteSpace(resourceLabelSearch))
        {
            // The term is trimmed and lowercased and the label is lowercased in the query, giving
            // a case-insensitive substring match: "  Mail " becomes "mail" and matches a label
            // "Mail-01".
            var term = resourceLabelSearch.Trim().ToLowerInvariant();
            q = q.Where(a => a.ResourceLabel.ToLower().Contains(term));
        }

        // Ascending severity first; among equal severities the alarm opened later comes first.
        var rows = await q
            .OrderBy(a => a.Severity)
            .ThenByDescending(a => a.OpenedAtUtc)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return rows.Select(ToModel).ToArray();
    }

    /// <summary>Load one alarm by id.</summary>
    public async Task<OperatorAlarm?> FindByIdAsync(Guid alarmId, CancellationToken ct = default)
    {
        // An empty id is rejected before any context is opened; a valid id with no matching row
        // returns null rather than throwing.
        if (alarmId == Guid.Empty)
        {
            throw new ArgumentException("alarmId is required.", nameof(alarmId));
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.OperatorAlarms.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == alarmId, ct)
            .ConfigureAwait(false);
        return row is null ? null : ToModel(row);
    }

    /// <summary>List open alarms for one resource, optionally restricted to a source kind.</summary>
    public async Task<IReadOnlyList<OperatorAlarm>> ListOpenByResourceAsync(
        string resourceType,
        Guid resourceId,
        string? sourceKind = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(resourceType))
        {
            throw new ArgumentException("resourceType is required.", nameof(resourceType));
        }

        if (resourceId == Guid.Empty)
        {
            throw new ArgumentException("resourceId is required.", nameof(resourceId));
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Only alarms whose status is exactly "open" are returned, in ascending severity order.
        var q = db.OperatorAlarms.AsNoTracking()
            .Where(a => a.ResourceType == resourceType && a.ResourceId == resourceId
                && a.StatusKind == "open");

        // Without a source kind, open alarms from every source for this resource are included.
        if (!string.IsNullOrWhiteSpace(sourceKind))
        {
            q = q.Where(a => a.SourceKind == sourceKind);
        }

        var rows = await q
            .OrderBy(a => a.Severity)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        return rows.Select(ToModel).ToArray();
    }

    /// <summary>Batch list open alarms for many resources of one type.</summary>
    public async Task<IReadOnlyDictionary<Guid, IReadOnlyList<OperatorAlarm>>> ListOpenByResourceIdsAsync(
        string resourceType,
        IReadOnlyCollection<Guid> resourceIds,
        string sourceKind,
        CancellationToken ct = default)
    {
        // An empty id list returns an empty dictionary without touching the database.
        if (resourceIds.Count == 0)
        {
            return new Dictionary<Guid, IReadOnlyList<OperatorAlarm>>();
        }

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Unlike the single-resource method, sourceKind here is matched exactly and is not skipped
        // when blank.
        var rows = await db.OperatorAlarms.AsNoTracking()
            .Where(a => a.ResourceType == resourceType && resourceIds.Contains(a.ResourceId)
                && a.SourceKind == sourceKind && a.StatusKind == "open")
            .OrderBy(a => a.Severity)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Ids with no open alarms are absent from the dictionary rather than mapped to an empty
        // list; grouping keeps each list in the severity order set by the query.
        return rows.GroupBy(a => a.ResourceId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<OperatorAlarm>)g.Select(ToModel).ToArray());
    }

    /// <summary>Open-alarm rollup counts for console banners.</summary>
    public async Task<OperatorAlarmSummary> GetOpenSummaryAsync(
        string? sourceKind = null,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var q = db.OperatorAlarms.AsNoTracking().Where(a => a.StatusKind == "open");
        if (!string.IsNullOrWhiteSpace(sourceKind))
        {
            q = q.Where(a => a.SourceKind == sourceKind);
        }

        // Only the kind column is fetched. The first count is every open alarm, including kinds
        // outside the six named, so it can exceed the sum of the others.
        var kinds = await q.Select(a => a.AlarmKind).ToListAsync(ct).ConfigureAwait(false);
        return new OperatorAlarmSummary(
            kinds.Count,
            kinds.Count(k => k == "expiring_soon"),
            kinds.Count(k => k == "expired"),
            kinds.Count(k => k == "transfer_lock_off"),
            kinds.Count(k => k == "lookup_failed"),
            kinds.Count(k => k == "contacts_changed"),
            kinds.Count(k => k == "registration_incomplete"));
    }

    /// <summary>Rollup counts for org-wide domain registration alarms.</summary>
    public async Task<DomainRegistrationAttentionSummary> GetDomainRegistrationAttentionSummaryAsync(
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The total counts every domain, whether or not it has alarms or state rows.
        var total = await db.DNSDomains.CountAsync(ct).ConfigureAwait(false);
        var rows = await db.OperatorAlarms.AsNoTracking()
            .Where(a => a.ResourceType == "dns_domain" && a.SourceKind == "domain_registration"
                && a.StatusKind == "open")
            .Select(a => new { a.ResourceId, a.AlarmKind })
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Each domain with at least one open registration alarm is counted once, however many such
        // alarms it has.
        var monitored = rows.Select(a => a.ResourceId).Distinct().Count();
        var withRegistrationState = await db.DomainRegistrationStates.AsNoTracking()
            .Select(s => s.IdDNSDomain)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Domains without a registration state row; clamped so the value never goes below zero.
        var missingLifecycleState = Math.Max(0, total - withRegistrationState.Count);
        // Example: 10 domains, 7 state rows and 2 domains with open alarms give 3 missing and 5
        // unread.
        var unread = monitored + missingLifecycleState;
        return new DomainRegistrationAttentionSummary(
            total,
            unread,
            rows.Count(a => a.AlarmKind == "expiring_soon"),
            rows.Count(a => a.AlarmKind == "expired"),
            rows.Count(a => a.AlarmKind == "transfer_lock_off"),
            rows.Count(a => a.AlarmKind == "lookup_failed"));
    }

    /// <summary>Rollup counts for org-wide domain registration and DNSSEC alarms.</summary>
    public async Task<DomainAttentionSummary> GetDomainAttentionSummaryAsync(CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var total = await db.DNSDomains.CountAsync(ct).ConfigureAwait(false);
        var rows = await db.OperatorAlarms.AsNoTracking()
            .Where(a => a.ResourceType == "dns_domain"
                && (a.SourceKind == "domain_registration" || a.SourceKind == "domain_dnssec")
                && a.StatusKind == "open")
            .Select(a => new { a.ResourceId, a.AlarmKind, a.SourceKind })
            .ToListAsync(ct)
            .ConfigureAwait(false);
        var raw = rows;
        // The single fetched list is split by source so each group's kind counts stay separate.
        var registrationRaw = raw.Where(a => a.SourceKind == "domain_registration").ToList();
        var dnssecRaw = raw.Where(a => a.SourceKind == "domain_dnssec").ToList();
        // Set of domains with any open registration or DNSSEC alarm, used for the per-domain check
        // below.
        var alarmDomainIds = raw.Select(a => a.ResourceId).Distinct().ToHashSet();
        var registrationDomainIds = await db.DomainRegistrationStates.AsNoTracking()
            .Select(s => s.IdDNSDomain)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        var dnssecDomainIds = await db.DomainDnssecStates.AsNoTracking()
            .Select(s => s.IdDNSDomain)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        var allDomainIds = await db.DNSDomains.AsNoTracking()
            .Select(d => d.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Each domain is counted at most once: it counts if it has an open alarm of either source
        // or lacks a registration or DNSSEC state row. With 3 domains, one with an alarm and one
        // with no DNSSEC state, unread is 2.
        var unread = allDomainIds.Count(id =>
            alarmDomainIds.Contains(id)
            || !registrationDomainIds.Contains(id)
            || !dnssecDomainIds.Contains(id));
        return new DomainAttentionSummary(
            total,
            unread,
            registrationRaw.Count(a => a.AlarmKind == "expiring_soon"),
            registrationRaw.Count(a => a.AlarmKind == "expired"),
            registrationRaw.Count(a => a.AlarmKind == "transfer_lock_off"),
            registrationRaw.Count(a => a.AlarmKind == "lookup_failed"),
            dnssecRaw.Count(a => a.AlarmKind == "dnssec_incomplete"),
            dnssecRaw.Count(a => a.AlarmKind == "lookup_failed" || a.AlarmKind == "delegation_invalid"));
    }

    /// <summary>
    /// Arguments are positional, so their order must match the OperatorAlarm constructor's
    /// parameter order.
    /// </summary>
    private static OperatorAlarm ToModel(OperatorAlarmEntity row) =>
        new(row.Id, row.ResourceType, row.ResourceId, row.ResourceLabel, row.AlarmKind,
            row.SourceKind, row.StatusKind, row.Severity, row.OpenedAtUtc,
            row.ResolvedAtUtc, row.ResolvedByUserId);
}
