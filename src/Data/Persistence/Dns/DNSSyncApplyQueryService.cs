/*
 * Read-only queries over confirmed DNS sync applies for a domain found by case-insensitive name.
 * Each call opens its own context from the factory and disposes it on return. Listing and detail
 * return plain DTO projections without tracking. An unknown domain, or an apply that is missing,
 * soft-deleted or tied to another domain, yields an empty list or null. The inverse diff loads the
 * domain, all of its records and the apply's decisions with their provider ops. It merges them
 * into virtual records through the composer and runs the drift report service on the result.
 */
using AlreLio.DNS.Sync;
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>EF-backed read API for confirmed DNS sync applies (and projected inverse JSON).</summary>
public sealed class DNSSyncApplyQueryService : IDNSSyncApplyQueryService
{
    /// <summary>
    /// A factory rather than a shared context, so each query method owns a short-lived context.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    /// <summary>
    /// Used only to build the drift report for the inverse diff.
    /// </summary>
    private readonly IDNSZoneDriftReportService _reconciliation;

    public DNSSyncApplyQueryService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IDNSZoneDriftReportService reconciliation)
    {
        _dbFactory = dbFactory;
        _reconciliation = reconciliation;
    }

    public async Task<IReadOnlyList<DNSSyncApplyListItemDto>> ListForDomainAsync(
        string DNSName,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Lower-casing both sides in the query makes the name match case-insensitive.
        var domain = await db.DNSDomains.AsNoTracking()
            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
        if (domain is null)
            return Array.Empty<DNSSyncApplyListItemDto>();

        // Newest applies come first; soft-deleted applies are left out.
        return await db.DNSSyncApplies.AsNoTracking()
            .Where(a => a.IdDNSDomain == domain.Id && a.DeletedAt == null)
            .OrderByDescending(a => a.CreatedAt)
            .Select(a => new DNSSyncApplyListItemDto(
                a.Id,
                a.CreatedAt,
                a.State,
                a.FailureReason,
                a.DecisionCountRequested,
                a.DecisionCountApplied,
                a.ProviderOpCount))
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    public async Task<DNSSyncApplyDetailDto?> GetDetailAsync(
        string DNSName,
        Guid applyId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        var domain = await db.DNSDomains.AsNoTracking()
            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
        if (domain is null)
            return null;

        // Filtering on both the apply Id and the domain Id means an apply Id from another domain
        // returns null.
        var header = await db.DNSSyncApplies.AsNoTracking()
            .Where(a => a.Id == applyId && a.IdDNSDomain == domain.Id && a.DeletedAt == null)
            .Select(a => new DNSSyncApplyListItemDto(
                a.Id,
                a.CreatedAt,
                a.State,
                a.FailureReason,
                a.DecisionCountRequested,
                a.DecisionCountApplied,
                a.ProviderOpCount))
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        if (header is null)
            return null;

        // Decisions are filtered only by apply Id, which is enough because the header query
        // already tied the apply to this domain; sorting by name, type and value gives a stable
        // display order.
        var decisions = await db.DNSSyncApplyDecisions.AsNoTracking()
            .Where(d => d.IdDNSSyncApply == applyId)
            .OrderBy(d => d.RrsetName)
            .ThenBy(d => d.RrsetType)
            .ThenBy(d => d.ValueContent)
            .Select(d => new DNSSyncApplyDecisionDetailDto(
                d.Id,
                d.IdDNSProvider,
                d.RrsetName,
                d.RrsetType,
                d.ValueContent,
                d.Choice,
                d.PreImageDbValueJson,
                d.PreImageObservedValueJson,
                d.IdDNSZoneApplyOp,
                d.ProviderOutcomeState,
                d.ProviderOutcomeMessage,
                d.AppliedDbChange,
                d.IdDNSRecord))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return new DNSSyncApplyDetailDto(header, decisions);
    }

    /// <summary>Reverse-apply preview: desired = observed DB before apply; observed = provider after provider ops. Persisted rows unchanged.</summary>
    public async Task<ZoneDriftReportResponse?> ComputeInverseDiffAsync(
        string DNSName,
        Guid applyId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Providers are included because the composer and the report both receive the domain
        // entity.
        var domain = await db.DNSDomains
            .Include(d => d.Providers)
            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct).ConfigureAwait(false);
        if (domain is null)
            return null;

        // Checks only existence; the apply row itself is not needed for the composition.
        var applyExists = await db.DNSSyncApplies.AsNoTracking()
            .AnyAsync(a => a.Id == applyId && a.IdDNSDomain == domain.Id && a.DeletedAt == null, ct)
            .ConfigureAwait(false);
        if (!applyExists)
            return null;

        // No DeletedAt filter here, so soft-deleted records of the domain are also passed to the
        // composer.
        var records = await db.DNSRecords.AsNoTracking()
            .Where(r => r.IdDNSDomain == domain.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Each decision's provider op is loaded so the composer can take the post-apply provider
        // state into account.
        var decisions = await db.DNSSyncApplyDecisions.AsNoTracking()
            .Include(d => d.ProviderOp)
            .Where(d => d.IdDNSSyncApply == applyId)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var virtualRecords = DNSSyncInverseDiffComposer.BuildVirtualRecords(domain, records, decisions);
        var wire = _reconciliation.BuildReport(domain, virtualRecords);
        // The with expression copies the report and only sets RollbackOfApplyId, so a caller can
        // tell which apply the preview reverses.
        return wire with { RollbackOfApplyId = applyId };
    }
}
