/*
 * Reads operator audit log entries, either as a filtered, keyset-paginated list or as one entry
 * with optional linked sync-apply detail. Each call creates and disposes its own context from the
 * injected factory, so calls share no state beyond that factory. Both paths skip soft-deleted
 * rows, those with DeletedAt set. Lists run newest first, and the token returned with one page is
 * passed back to fetch the next.
 */
using System.Text;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Host;

public sealed class OperatorAuditQueryService(IDbContextFactory<AlreLioDbContext> dbFactory)
    : IOperatorAuditQueryService
{
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory = dbFactory;

    public async Task<AuditListPageResponse> ListAsync(
        string? operationType,
        string? targetResourceType,
        string? targetResourceId,
        string? requestedByUserId,
        string? outcome,
        DateTime? from,
        DateTime? to,
        int pageSize,
        string? pageToken,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // No-tracking read; every later filter narrows this base query.
        IQueryable<OperatorAuditLogEntity> q = db.OperatorAuditLogs.AsNoTracking().Where(a => a.DeletedAt == null);

        // Blank or whitespace-only filters are ignored; others must match exactly after trimming.
        if (!string.IsNullOrWhiteSpace(operationType))
            q = q.Where(a => a.OperationType == operationType.Trim());

        if (!string.IsNullOrWhiteSpace(targetResourceType))
            q = q.Where(a => a.TargetResourceType == targetResourceType.Trim());

        if (!string.IsNullOrWhiteSpace(targetResourceId))
            q = q.Where(a => a.TargetResourceId == targetResourceId.Trim());

        if (!string.IsNullOrWhiteSpace(requestedByUserId))
            q = q.Where(a => a.RequestedByUserId == requestedByUserId.Trim());

        if (!string.IsNullOrWhiteSpace(outcome))
            q = q.Where(a => a.Outcome == outcome.Trim());

        // Both date bounds are inclusive.
        if (from.HasValue)
            q = q.Where(a => a.CreatedAt >= from.Value);

        if (to.HasValue)
            q = q.Where(a => a.CreatedAt <= to.Value);

        // Page size is forced into 1..200, so 0 becomes 1 and 500 becomes 200.
        var limit = Math.Clamp(pageSize, 1, 200);
        if (!string.IsNullOrWhiteSpace(pageToken))
        {
            try
            {
                // The token is base64 of UTF-8 "timestamp|guid". Bad base64 throws and is caught
                // below, and unparseable parts skip the filter, so a malformed token restarts at
                // the newest row rather than failing.
                var json = Encoding.UTF8.GetString(Convert.FromBase64String(pageToken));
                var parts = json.Split('|', 2);
                if (parts.Length == 2
                    && DateTime.TryParse(
                        parts[0],
                        null,
                        System.Globalization.DateTimeStyles.RoundtripKind,
                        out var ts)
                    && Guid.TryParse(parts[1], out var id))
                {
                    // This keyset condition mirrors the descending CreatedAt-then-Id order. The Id
                    // tiebreak keeps rows that share a timestamp from being repeated or skipped
                    // across pages.
                    q = q.Where(a =>
                        a.CreatedAt < ts
                        || (a.CreatedAt == ts && a.Id.CompareTo(id) < 0));
                }
            }
            catch
            {
                // Ignore malformed cursor tokens.
            }
        }

        // One extra row is fetched so that a further page can be detected without a count query.
        // For example, a limit of 50 that returns 51 rows sets hasMore and keeps 50.
        var rows = await q
            .OrderByDescending(a => a.CreatedAt)
            .ThenByDescending(a => a.Id)
            .Take(limit + 1)
            .Select(a => new AuditListItemResponse(
                a.Id,
                a.OperationType,
                a.TargetResourceType,
                a.TargetResourceId,
                a.TargetResourceLabel,
                a.RequestedByUserId,
                a.CorrelationId,
                a.CreatedAt,
                a.CompletedAt,
                a.Outcome,
                a.FailureReason,
                a.IdDNSSyncApply,
                null))
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var hasMore = rows.Count > limit;
        IReadOnlyList<AuditListItemResponse> items = hasMore ? rows.Take(limit).ToList() : rows;
        string? nextToken = null;
        if (hasMore && items.Count > 0)
        {
            var last = items[^1];
            // The cursor comes from the last kept item and uses the round-trip "o" format, which
            // the RoundtripKind parse above reads back.
            nextToken = Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"{last.CreatedAt:o}|{last.Id}"));
        }

        return new AuditListPageResponse(items, nextToken);
    }

    public async Task<AuditDetailResponse?> GetAsync(Guid auditId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var row = await db.OperatorAuditLogs.AsNoTracking()
            .FirstOrDefaultAsync(a => a.Id == auditId && a.DeletedAt == null, ct)
            .ConfigureAwait(false);
        // Missing and soft-deleted entries both yield null.
        if (row is null)
            return null;

        SyncApplyAuditDetailDto? sync = null;
        // Sync detail is loaded only for operation types beginning with "sync.apply"
        // (case-insensitive) that also carry a linked id. If the linked row is absent, sync stays
        // null.
        if (row.OperationType.StartsWith("sync.apply", StringComparison.OrdinalIgnoreCase)
            && row.IdDNSSyncApply is { } linked)
        {
            sync = await db.DNSSyncApplies.AsNoTracking()
                .Where(x => x.Id == linked)
                .Select(x => new SyncApplyAuditDetailDto(
                    x.Id,
                    x.State.ToString(),
                    x.SnapshotId,
                    x.DecisionCountApplied,
                    x.ProviderOpCount,
                    x.FailureReason))
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);
        }

        return new AuditDetailResponse(
            row.Id,
            row.RequestedByUserId,
            row.CorrelationId,
            row.CreatedAt,
            row.CompletedAt,
            row.OperationType,
            row.TargetResourceType,
            row.TargetResourceId,
            row.TargetResourceLabel,
            row.Outcome,
            row.FailureReason,
            row.RequestSummaryJson,
            row.ResponseSummaryJson,
            row.IdDNSSyncApply,
            sync);
    }
}
