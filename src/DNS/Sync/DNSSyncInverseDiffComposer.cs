/*
 * Reconstructs a zone's records as they stood before an apply by undoing its recorded sync
 * decisions in memory. BuildVirtualRecords clones every record, then replays each decision in Id
 * order through two inverse paths. KeepProvider decisions undo the database-side change using the
 * stored DB pre-image. KeepDb decisions undo a completed, non-deleted provider operation using the
 * observed pre-image, matching external rows by normalized name, normalized type and exact
 * content. Malformed pre-image JSON is swallowed, so only that decision's inverse is skipped.
 */
using System.Text.Json;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.DNS.Sync;

/// <summary>
/// Compone los registros virtuales del estado de la zona previo a un apply, aplicando el inverso de
/// las decisiones indicadas. Función pura: no toca la BD ni los proveedores.
/// </summary>
internal static class DNSSyncInverseDiffComposer
{
    /// <summary>
    /// Returns clones of every record with each non-Skip decision undone in turn; the input
    /// records and decisions are never modified, so callers may keep using their tracked entities.
    /// </summary>
    public static List<DNSRecordEntity> BuildVirtualRecords(
        DNSDomainEntity domain,
        IReadOnlyList<DNSRecordEntity> allRecords,
        IReadOnlyList<DNSSyncApplyDecisionEntity> decisions)
    {
        // Cloning first keeps every later change off the caller's entities; soft-deleted rows are
        // cloned too, so a restore can still find them.
        var list = allRecords.Select(Clone).ToList();

        // Decisions are undone in ascending Id order, so when two decisions touch the same row,
        // the inverse of the higher Id is applied last and wins.
        foreach (var decision in decisions.OrderBy(x => x.Id))
        {
            // Skip decisions have no inverse here and leave the list untouched.
            if (decision.Choice == DNSSyncDecisionChoice.Skip)
                continue;

            // Both inverses are called for every decision, but each returns early unless the
            // choice is its own (KeepProvider or KeepDb), so at most one of them acts.
            ApplyCatalogueInverse(domain.Id, list, decision);
            ApplyExternalInverse(domain, list, decision);
        }

        return list;
    }

    private static void ApplyCatalogueInverse(Guid domainId, List<DNSRecordEntity> list, DNSSyncApplyDecisionEntity decision)
    {
        // El snapshot es el estado pre-apply: el inverso descarta siempre lo aplicado y restaura el
        // estado anterior, independientemente de si el apply se ejecutó.
        if (decision.Choice != DNSSyncDecisionChoice.KeepProvider)
            return;

        // Each recorded DB change maps to its opposite: a soft delete is restored, an added row is
        // soft-deleted, and an update gets its TTL back; any other value leaves the list
        // unchanged.
        switch (decision.AppliedDbChange)
        {
            case DNSSyncAppliedDbChange.RecordSoftDeleted:
                RestoreUserRow(domainId, list, decision);
                break;
            case DNSSyncAppliedDbChange.RecordAdded:
                SoftDeleteById(list, domainId, decision.IdDNSRecord);
                break;
            case DNSSyncAppliedDbChange.RecordUpdated:
                RestoreUserTtl(domainId, list, decision);
                break;
        }
    }

    private static void ApplyExternalInverse(DNSDomainEntity domain, List<DNSRecordEntity> list, DNSSyncApplyDecisionEntity decision)
    {
        if (decision.Choice != DNSSyncDecisionChoice.KeepDb)
            return;

        var op = decision.ProviderOp;
        // Only an operation in Done state that is not soft-deleted had an effect to undo; a
        // missing or unfinished operation leaves the list unchanged.
        if (op is null || op.State != DNSZoneApplyOpState.Done || op.DeletedAt.HasValue)
            return;

        // Add removes the matching external row, Remove re-creates it from the observed pre-image,
        // and UpdateTtl restores the old TTL on the row whose content equals the operation's
        // content.
        switch (op.OpType)
        {
            case DNSZoneApplyOpType.Add:
                SoftDeleteExternalMatch(list, domain.DNSName, decision.IdDNSProvider, decision.RrsetName, decision.RrsetType, op.ValueContent);
                break;
            case DNSZoneApplyOpType.Remove:
                AddExternalFromPreimage(list, domain, decision);
                break;
            case DNSZoneApplyOpType.UpdateTtl:
                RestoreExternalTtl(list, domain, decision, op.ValueContent);
                break;
        }
    }

    private static void RestoreUserRow(Guid domainId, List<DNSRecordEntity> list, DNSSyncApplyDecisionEntity decision)
    {
        if (string.IsNullOrWhiteSpace(decision.PreImageDbValueJson))
            return;

        try
        {
            var pre = JsonSerializer.Deserialize(decision.PreImageDbValueJson, DNSJsonContext.Default.DNSSyncPreImageDbRecordState);
            if (pre is null)
                return;

            // The row is found first by the pre-image's RecordId and then by the decision's
            // IdDNSRecord; either way it must be a User row of this domain. Soft-deleted rows
            // qualify, which is what lets the restore revive them.
            var target = list.FirstOrDefault(x => x.Id == pre.RecordId && x.Origin == DNSRecordOrigin.User && x.IdDNSDomain == domainId);
            target ??= decision.IdDNSRecord is { } rid
                ? list.FirstOrDefault(x => x.Id == rid && x.Origin == DNSRecordOrigin.User && x.IdDNSDomain == domainId)
                : null;

            if (target is null)
                return;

            target.DeletedAt = null;
            target.Name = pre.Name;
            target.RecordType = pre.RecordType;
            target.Content = pre.Content;
            // When the pre-image has no priority, it is resolved from the content by
            // MxRecordPriorityCodec, with null passed as the second argument.
            target.Priority = pre.Priority ?? MxRecordPriorityCodec.ResolvePriority(pre.Content, null);
            target.TtlSeconds = pre.TtlSeconds;
        }
        catch
        {
            // Pre-imagen inválida: el inverso de esta decisión queda como está.
        }
    }

    private static void SoftDeleteById(List<DNSRecordEntity> list, Guid domainId, Guid? id)
    {
        if (id is null)
            return;

        // With no matching row nothing happens; ??= keeps an existing DeletedAt, so a row that is
        // already deleted keeps its original timestamp.
        var target = list.FirstOrDefault(x => x.Id == id.Value && x.Origin == DNSRecordOrigin.User && x.IdDNSDomain == domainId);
        if (target is not null)
            target.DeletedAt ??= DateTime.UtcNow;
    }

    private static void RestoreUserTtl(Guid domainId, List<DNSRecordEntity> list, DNSSyncApplyDecisionEntity decision)
    {
        // Both the pre-image and the record id are required; only TtlSeconds is restored, and the
        // row's other fields keep their current values.
        if (string.IsNullOrWhiteSpace(decision.PreImageDbValueJson) || decision.IdDNSRecord is null)
            return;

        try
        {
            var pre = JsonSerializer.Deserialize(decision.PreImageDbValueJson, DNSJsonContext.Default.DNSSyncPreImageDbRecordState);
            if (pre is null)
                return;

            var target = list.FirstOrDefault(x => x.Id == decision.IdDNSRecord.Value && x.Origin == DNSRecordOrigin.User && x.IdDNSDomain == domainId);
            if (target is not null)
                target.TtlSeconds = pre.TtlSeconds;
        }
        catch
        {
            // Pre-imagen inválida: el inverso de esta decisión queda como está.
        }
    }

    private static void SoftDeleteExternalMatch(List<DNSRecordEntity> list, string zoneDNSName, Guid providerId, string rrsetName, string rrsetType, string content)
    {
        // Only live external rows of this provider are candidates; the first match is soft-deleted
        // and the method returns, so of two identical rows only one is removed.
        foreach (var r in list.Where(r => r.Origin == DNSRecordOrigin.External && r.IdDNSProvider == providerId && r.DeletedAt is null))
        {
            if (!RowMatches(r, zoneDNSName, rrsetName, rrsetType, content))
                continue;

            r.DeletedAt = DateTime.UtcNow;
            return;
        }
    }

    private static void AddExternalFromPreimage(List<DNSRecordEntity> list, DNSDomainEntity domain, DNSSyncApplyDecisionEntity decision)
    {
        if (string.IsNullOrWhiteSpace(decision.PreImageObservedValueJson))
            return;

        try
        {
            var obs = JsonSerializer.Deserialize(decision.PreImageObservedValueJson, DNSJsonContext.Default.DNSSyncPreImageObservedState);
            if (obs is null)
                return;

            // The re-created row gets a fresh Guid, so no earlier row can match it by Id; its name
            // and type come from the decision, and its content, priority and TTL from the observed
            // pre-image.
            list.Add(new DNSRecordEntity
            {
                Id = Guid.NewGuid(),
                IdDNSDomain = domain.Id,
                Name = decision.RrsetName,
                RecordType = decision.RrsetType,
                Content = obs.Content,
                Priority = obs.Priority ?? MxRecordPriorityCodec.ResolvePriority(obs.Content, null),
                TtlSeconds = obs.TtlSeconds,
                Origin = DNSRecordOrigin.External,
                IdDNSProvider = decision.IdDNSProvider,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                DeletedAt = null
            });
        }
        catch
        {
            // Pre-imagen inválida: el inverso de esta decisión queda como está.
        }
    }

    private static void RestoreExternalTtl(List<DNSRecordEntity> list, DNSDomainEntity domain, DNSSyncApplyDecisionEntity decision, string content)
    {
        if (string.IsNullOrWhiteSpace(decision.PreImageObservedValueJson))
            return;

        try
        {
            var obs = JsonSerializer.Deserialize(decision.PreImageObservedValueJson, DNSJsonContext.Default.DNSSyncPreImageObservedState);
            // A pre-image that is null or has no TTL leaves the row untouched, since there is no
            // value to restore.
            if (obs?.TtlSeconds is not { } ttl)
                return;

            var target = list.FirstOrDefault(r =>
                r.Origin == DNSRecordOrigin.External
                && r.IdDNSProvider == decision.IdDNSProvider
                && r.DeletedAt is null
                && RowMatches(r, domain.DNSName, decision.RrsetName, decision.RrsetType, content));

            if (target is not null)
                target.TtlSeconds = ttl;
        }
        catch
        {
            // Pre-imagen inválida: el inverso de esta decisión queda como está.
        }
    }

    private static bool RowMatches(DNSRecordEntity r, string zoneDNSName, string rrsetName, string rrsetType, string content)
    {
        // Names are compared after normalizing both against the zone name, and types after
        // NormalizeType, but content must be equal exactly, with no normalization.
        var recordName = DNSZoneRecordClassifier.NormalizeRrsetName(r.Name, zoneDNSName);
        var targetName = DNSZoneRecordClassifier.NormalizeRrsetName(rrsetName, zoneDNSName);
        if (recordName != targetName)
            return false;

        if (DNSZoneRecordClassifier.NormalizeType(r.RecordType) != DNSZoneRecordClassifier.NormalizeType(rrsetType))
            return false;

        return r.Content == content;
    }

    private static DNSRecordEntity Clone(DNSRecordEntity r) => new()
    {
        Id = r.Id,
        IdDNSDomain = r.IdDNSDomain,
        Name = r.Name,
        RecordType = r.RecordType,
        Content = r.Content,
        Priority = r.Priority,
        TtlSeconds = r.TtlSeconds,
        Origin = r.Origin,
        IdDNSProvider = r.IdDNSProvider,
        CreatedAt = r.CreatedAt,
        UpdatedAt = r.UpdatedAt,
        DeletedAt = r.DeletedAt
    };
}
