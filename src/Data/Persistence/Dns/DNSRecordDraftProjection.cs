/*
 * Builds an in-memory view of a domain's DNS records with a pending draft change set applied, and
 * derives the provider-operation selectors that the draft would cause. LoadDraftItemsAsync reads
 * the draft items from a task row. ApplyDraftItems merges those items over cloned base rows, so
 * the caller's entities are never modified. AddPendingOpSelectorsFromDraftItems turns the same
 * items into (rrset name, type, operation, value) tuples. It can also add deletes for conflicting
 * external rows when observed rows are passed in. Names, types and values in every tuple pass
 * through the same normalizers, so the tuples can be compared ordinally.
 */
using Microsoft.EntityFrameworkCore;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using System.Text.Json;

namespace AlreLio.Data.Persistence.Dns;

internal static class DNSRecordDraftProjection
{
    /// <summary>
    /// Returns an empty list when no matching draft exists, when the payload is blank or malformed
    /// JSON, or when the payload or its Items deserialize to null, so callers cannot tell a missing
    /// draft from an unreadable one.
    /// </summary>
    public static async Task<IReadOnlyList<DNSRecordDraftItem>> LoadDraftItemsAsync(
        AlreLioDbContext db,
        Guid domainId,
        CancellationToken ct)
    {
        // Draft tasks are keyed by the domain Guid string in PreviousStateJson.
        var draft = await db.Tasks.AsNoTracking()
            .FirstOrDefaultAsync(
                t => t.TaskType == "dns_record.change_set.draft"
                     && t.Status == AlreLioTaskStatus.Draft
                     && t.PreviousStateJson == domainId.ToString("D"),
                ct)
            .ConfigureAwait(false);

        // A blank payload is not an error here; it reads as a draft with no changes.
        if (draft is null || string.IsNullOrWhiteSpace(draft.PayloadJson))
            return Array.Empty<DNSRecordDraftItem>();

        try
        {
            // Uses the source-generated DNSJsonContext metadata instead of reflection-based
            // serialization.
            var payload = JsonSerializer.Deserialize(draft.PayloadJson, DNSJsonContext.Default.DNSRecordDraftPayload);
            return payload?.Items ?? new List<DNSRecordDraftItem>();
        }
        catch (JsonException)
        {
            return Array.Empty<DNSRecordDraftItem>();
        }
    }

    /// <summary>
    /// Produces the records the domain would have once the draft is applied, keyed by record Id;
    /// every created, updated or imported row comes out as UserManaged with no provider link.
    /// </summary>
    public static List<DNSRecordEntity> ApplyDraftItems(
        IReadOnlyList<DNSRecordEntity> baseRows,
        IReadOnlyList<DNSRecordDraftItem> draftItems,
        Guid domainId)
    {
        // Clones keep the in-place updates below away from the caller's entities; duplicate Ids in
        // baseRows make ToDictionary throw.
        var merged = baseRows.Select(CloneRecord).ToDictionary(x => x.Id, x => x);

        // Items are replayed oldest first, so order matters: with base row A, a Delete of A at t1
        // and an Update of A at t2, the Delete removes A and the Update then recreates it through
        // its missing-row branch.
        foreach (var item in draftItems.OrderBy(x => x.UpdatedAtUtc))
        {
            switch (item.Action)
            {
                case DNSRecordDraftAction.Create:
                {
                    // The dictionary key is item.RecordId while the entity Id comes from the
                    // snapshot, and an existing entry under that key is replaced outright.
                    var after = item.After ?? throw new InvalidOperationException("Create change has no desired state.");
                    merged[item.RecordId] = new DNSRecordEntity
                    {
                        Id = after.RecordId,
                        IdDNSDomain = domainId,
                        Name = after.Name,
                        RecordType = after.RecordType,
                        Content = after.Content,
                        Priority = after.Priority,
                        TtlSeconds = after.TtlSeconds,
                        Origin = DNSRecordOrigin.UserManaged,
                        IdDNSProvider = null,
                        CreatedAt = item.UpdatedAtUtc,
                        UpdatedAt = item.UpdatedAtUtc,
                        DeletedAt = null
                    };
                    break;
                }
                case DNSRecordDraftAction.Update:
                {
                    var after = item.After ?? throw new InvalidOperationException("Update change has no desired state.");
                    // The target can be missing because a Delete earlier in the replay removed it,
                    // not only because the base row was never loaded.
                    if (!merged.TryGetValue(item.RecordId, out var target))
                    {
                        // Legacy safety: if an Update is stored without a base row, treat it as an idempotent create.
                        merged[item.RecordId] = new DNSRecordEntity
                        {
                            Id = item.RecordId,
                            IdDNSDomain = domainId,
                            Name = after.Name,
                            RecordType = after.RecordType,
                            Content = after.Content,
                            Priority = after.Priority,
                            TtlSeconds = after.TtlSeconds,
                            Origin = DNSRecordOrigin.UserManaged,
                            IdDNSProvider = null,
                            CreatedAt = item.UpdatedAtUtc,
                            UpdatedAt = item.UpdatedAtUtc,
                            DeletedAt = null
                        };
                        break;
                    }

                    // The target is the clone held in the dictionary, so these assignments change
                    // only the merged view; clearing DeletedAt revives a soft-deleted base row.
                    target.Name = after.Name;
                    target.RecordType = after.RecordType;
                    target.Content = after.Content;
                    target.Priority = after.Priority;
                    target.TtlSeconds = after.TtlSeconds;
                    target.Origin = DNSRecordOrigin.UserManaged;
                    target.IdDNSProvider = null;
                    target.UpdatedAt = item.UpdatedAtUtc;
                    target.DeletedAt = null;
                    break;
                }
                case DNSRecordDraftAction.Delete:
                {
                    // A null Before also removes the row, because null is not equal to External;
                    // only a Delete whose Before is External leaves the merged row in place.
                    if (item.Before?.Origin != DNSRecordOrigin.External)
                        merged.Remove(item.RecordId);
                    break;
                }
                case DNSRecordDraftAction.Import:
                {
                    // An Import is merged the same way as a Create, and its Origin is also set to
                    // UserManaged.
                    var after = item.After ?? throw new InvalidOperationException("Import change has no desired state.");
                    merged[item.RecordId] = new DNSRecordEntity
                    {
                        Id = item.RecordId,
                        IdDNSDomain = domainId,
                        Name = after.Name,
                        RecordType = after.RecordType,
                        Content = after.Content,
                        Priority = after.Priority,
                        TtlSeconds = after.TtlSeconds,
                        Origin = DNSRecordOrigin.UserManaged,
                        IdDNSProvider = null,
                        CreatedAt = item.UpdatedAtUtc,
                        UpdatedAt = item.UpdatedAtUtc,
                        DeletedAt = null
                    };
                    break;
                }
                default:
                    throw new InvalidOperationException($"Unsupported DNS draft action '{item.Action}'.");
            }
        }

        // Soft-deleted base rows that no item touched are dropped here; rows revived by an Update
        // are kept.
        return merged.Values.Where(x => x.DeletedAt is null).ToList();
    }

    /// <summary>
    /// Items are processed in list order without sorting; Import items and unknown actions add no
    /// selectors, and a Create or Update whose After is null adds no add selectors.
    /// </summary>
    public static void AddPendingOpSelectorsFromDraftItems(
        IReadOnlyList<DNSRecordDraftItem> items,
        string DNSName,
        ICollection<(string RrsetName, string ObservedRrsetType, string OperationType, string ObservedValueContent)> selectors,
        Func<string, string, string> normalizeContent,
        IReadOnlyList<DNSRecordEntity>? observedRows = null)
    {
        foreach (var item in items)
        {
            switch (item.Action)
            {
                case DNSRecordDraftAction.Create:
                {
                    if (item.After is null) break;
                    AddCreateSelectors(item.After, DNSName, selectors, normalizeContent);
                    // Passing no observed rows skips the conflict step, so only the add and TTL
                    // selectors are emitted.
                    AddDeleteSelectorsForObservedRrsetConflicts(item.After, DNSName, observedRows, selectors, normalizeContent);
                    break;
                }
                case DNSRecordDraftAction.Update:
                {
                    // An Update is expressed as a delete of the old value plus the add, TTL and
                    // conflict selectors of the new value.
                    if (item.Before is not null)
                        AddDeleteSelector(item.Before, DNSName, selectors, normalizeContent);
                    if (item.After is not null)
                    {
                        AddCreateSelectors(item.After, DNSName, selectors, normalizeContent);
                        AddDeleteSelectorsForObservedRrsetConflicts(item.After, DNSName, observedRows, selectors, normalizeContent);
                    }
                    break;
                }
                // A Delete with no Before snapshot has no value to delete, so it is skipped rather
                // than failing.
                case DNSRecordDraftAction.Delete when item.Before is not null:
                    AddDeleteSelector(item.Before, DNSName, selectors, normalizeContent);
                    break;
            }
        }
    }

    /// <summary>
    /// For a desired record, queue <c>DeleteOnProvider</c> for each live provider-managed observed
    /// row in the same RRSet (owner name and type) whose normalized value differs from the desired
    /// value, so reconciliation removes the stale provider value first.
    /// </summary>
    private static void AddDeleteSelectorsForObservedRrsetConflicts(
        DNSRecordDraftSnapshot desired,
        string DNSName,
        IReadOnlyList<DNSRecordEntity>? observedRows,
        ICollection<(string RrsetName, string ObservedRrsetType, string OperationType, string ObservedValueContent)> selectors,
        Func<string, string, string> normalizeContent)
    {
        // With no observed rows there is nothing to conflict with.
        if (observedRows is null || observedRows.Count == 0)
            return;

        var desiredRrName = DNSZoneRecordClassifier.NormalizeRrsetName(desired.Name, DNSName);
        var desiredType = DNSZoneRecordClassifier.NormalizeType(desired.RecordType);
        var desiredValue = normalizeContent(desired.Content, desiredType);

        foreach (var row in observedRows)
        {
            // Only live External rows are candidates; user-managed and soft-deleted observed rows
            // never get a delete.
            if (row.Origin != DNSRecordOrigin.External || row.DeletedAt.HasValue)
                continue;

            var rrName = DNSZoneRecordClassifier.NormalizeRrsetName(row.Name, DNSName);
            var type = DNSZoneRecordClassifier.NormalizeType(row.RecordType);
            // Rows count as the same RRSet only when both the normalized name and the normalized
            // type match ordinally.
            if (!string.Equals(rrName, desiredRrName, StringComparison.Ordinal)
                || !string.Equals(type, desiredType, StringComparison.Ordinal))
                continue;

            var observedValue = normalizeContent(row.Content, type);
            if (string.Equals(observedValue, desiredValue, StringComparison.Ordinal))
                continue;

            // The observed value is normalized with the observed row's type, which equals the
            // desired type at this point.
            selectors.Add((rrName, type, "DeleteOnProvider", observedValue));
        }
    }

    /// <summary>
    /// Each desired record yields two selectors sharing name, type and value, one for adding the
    /// value and one for a TTL update.
    /// </summary>
    private static void AddCreateSelectors(
        DNSRecordDraftSnapshot snapshot,
        string DNSName,
        ICollection<(string RrsetName, string ObservedRrsetType, string OperationType, string ObservedValueContent)> selectors,
        Func<string, string, string> normalizeContent)
    {
        var rrName = DNSZoneRecordClassifier.NormalizeRrsetName(snapshot.Name, DNSName);
        var type = DNSZoneRecordClassifier.NormalizeType(snapshot.RecordType);
        var value = normalizeContent(snapshot.Content, type);
        selectors.Add((rrName, type, "AddOnProvider", value));
        // Adding the same tuple twice is only collapsed if the caller's collection deduplicates.
        selectors.Add((rrName, type, "UpdateTtlOnProvider", value));
    }

    private static void AddDeleteSelector(
        DNSRecordDraftSnapshot snapshot,
        string DNSName,
        ICollection<(string RrsetName, string ObservedRrsetType, string OperationType, string ObservedValueContent)> selectors,
        Func<string, string, string> normalizeContent)
    {
        var rrName = DNSZoneRecordClassifier.NormalizeRrsetName(snapshot.Name, DNSName);
        var type = DNSZoneRecordClassifier.NormalizeType(snapshot.RecordType);
        var value = normalizeContent(snapshot.Content, type);
        // The Before snapshot's content is normalized the same way as in the add selectors, so a
        // delete and an add of the same value compare equal apart from the operation.
        selectors.Add((rrName, type, "DeleteOnProvider", value));
    }

    /// <summary>
    /// Copies every field, including soft-delete and provider data, so the merge starts from the
    /// row exactly as loaded.
    /// </summary>
    private static DNSRecordEntity CloneRecord(DNSRecordEntity src) => new()
    {
        Id = src.Id,
        IdDNSDomain = src.IdDNSDomain,
        Name = src.Name,
        RecordType = src.RecordType,
        Content = src.Content,
        Priority = src.Priority,
        TtlSeconds = src.TtlSeconds,
        Origin = src.Origin,
        IdDNSProvider = src.IdDNSProvider,
        CreatedAt = src.CreatedAt,
        UpdatedAt = src.UpdatedAt,
        DeletedAt = src.DeletedAt
    };
}
