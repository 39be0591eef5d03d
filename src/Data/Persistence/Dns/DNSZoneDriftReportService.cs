/*
 * Builds a read-only drift report for one DNS zone by comparing the records the catalogue wants
 * (user-origin rows, with pending drafts overlaid) against the records each provider was last
 * observed to hold (external-origin rows). BuildReport groups both sides into RRsets keyed by
 * normalized owner name and type, classifies each RRset, and proposes value-level add, delete or
 * TTL-update operations per provider. Owner names where CNAME would sit beside another type are
 * marked blocked and get no operations. A second pass, FilterReportForDraftPendingOpsAsync, takes
 * a finished report and keeps only operations matching pending drafts or running record tasks.
 * Nothing here writes to the database; each public async call opens and disposes its own context.
 */
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using AlreLio.DNS.Sync;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>
/// Zone drift read model: catalogue vs provider-observed RRsets and proposed value-level ops (no mutations).
/// </summary>
public sealed class DNSZoneDriftReportService : IDNSZoneDriftReportService
{
    /// <summary>
    /// The factory is stored so that each public call can create a short-lived context rather than
    /// sharing one across calls.
    /// </summary>
    public DNSZoneDriftReportService(IDbContextFactory<AlreLioDbContext> dbFactory)
    {
        this._dbFactory = dbFactory;
    }

    public async Task<ZoneDriftReportResponse?> ComputeReportAsync(
        string DNSName,
        CancellationToken ct = default)
    {
        // The context is created here and disposed in the finally block, so it is released even
        // when the query throws or the token cancels.
        var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        try
        {
            return await this.ComputeReportAsync(DNSName, db, ct).ConfigureAwait(false);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Does the actual loading against a caller-owned context, which lets the public overload
    /// control the context lifetime.
    /// </summary>
    private async Task<ZoneDriftReportResponse?> ComputeReportAsync(
        string DNSName,
        AlreLioDbContext db,
        CancellationToken ct = default)
    {
        // The name match lowers both sides, so "Example.COM" and "example.com" find the same
        // domain; providers are included because BuildReport iterates them.
        DNSDomainEntity? domain =  await db.DNSDomains.AsNoTracking().Include(d => d.Providers)
                              .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
                          .ConfigureAwait(false);

        if (domain == null)
        {
            // An unknown zone yields null rather than an empty report, so callers can tell "no
            // such domain" from "no drift".
            return null;
        }

        // Only rows that are not soft-deleted take part; both user and external rows are loaded
        // together and split later by origin.
        List<DNSRecordEntity> records = await db.DNSRecords.AsNoTracking()
                                          .Where(r => r.IdDNSDomain == domain.Id && r.DeletedAt == null)
                                          .ToListAsync(ct)
                                          .ConfigureAwait(false);

        IReadOnlyList<DNSRecordDraftItem> draftItems =
            await DNSRecordDraftProjection.LoadDraftItemsAsync(db, domain.Id, ct).ConfigureAwait(false);

        // Drafts are overlaid only when present, so with no drafts the report reflects the saved
        // catalogue as it stands.
        if (draftItems.Count > 0)
        {
            records = DNSRecordDraftProjection.ApplyDraftItems(records, draftItems, domain.Id);
        }

        return BuildReport(domain, records);
    }

    /// <summary>
    /// Works on already-loaded data, so it can be called directly with in-memory records without
    /// touching the database.
    /// </summary>
    public ZoneDriftReportResponse BuildReport(
        DNSDomainEntity domain,
        IReadOnlyList<DNSRecordEntity> records)
    {
        // The desired set holds only user-origin rows that the classifier does not treat as
        // zone-managed; rows of any other origin are ignored on this side.
        List<DNSRecordEntity> desired =
            records.Where(r => r.Origin == DNSRecordOrigin.User
                              && !DNSZoneRecordClassifier.IsZoneManaged(r.Name, r.RecordType, domain.DNSName))
                      .ToList();

        // The snapshot id depends only on the domain's desired-state revision, so it stays the
        // same for every provider and only changes when the revision does.
        string snapshotId = ComputeSnapshotId(domain.DesiredStateRevision);
        var providerDtos = new List<ProviderDriftReportDto>();

        // Providers are ordered by id so the report lists them in a stable order across calls.
        foreach (DNSProviderEntity provider in domain.Providers.OrderBy(p => p.Id))
        {
            // Observations are filtered per provider, so the same catalogue is compared separately
            // against what each provider was last seen to hold.
            List<DNSRecordEntity> observed = records
                                              .Where(r => r.Origin == DNSRecordOrigin.External
                                                          && r.IdDNSProvider == provider.Id
                                                          && !DNSZoneRecordClassifier.IsZoneManaged(r.Name, r.RecordType, domain.DNSName))
                                              .ToList();

            // Observations count as stale when the last sync failed, never ran, or claims success
            // without a recorded sync time; any other status counts as fresh. The flag is passed
            // through to the RRset comparison and reported, but it does not suppress
            // classification.
            bool observationStale =
                provider.ExternalSyncStatus == DNSProviderSyncStatus.Failed
                || provider.ExternalSyncStatus == DNSProviderSyncStatus.None
                || (provider.ExternalSyncStatus == DNSProviderSyncStatus.Succeeded
                    && provider.LastSyncedAtUtc == null);

            (List<string> cnameNotes, HashSet<string> blockedNameKeys) =
                DetectCnameCoexistence(desired, observed, domain.DNSName);
            // CNAME conflicts are found per provider, because the observed half of the check
            // differs between providers.
            IReadOnlyList<RrsetDriftDto> rrsets = BuildRrsetDrifts(
                provider.Id, desired, observed, domain.DNSName, observationStale, blockedNameKeys);

            providerDtos.Add(new ProviderDriftReportDto(
                                 provider.Id,
                                 provider.ProviderType,
                                 observationStale,
                                 provider.LastSyncedAtUtc,
                                 cnameNotes,
                                 rrsets));
        }

        return new ZoneDriftReportResponse(snapshotId, providerDtos);
    }

    /// <summary>
    /// Hashes the invariant decimal text of the revision with SHA-256 and returns 64 lowercase hex
    /// characters; for revision 42 the hashed input is the two bytes of "42", independent of the
    /// current culture.
    /// </summary>
    internal static string ComputeSnapshotId(long desiredRevision)
    {
        string raw = desiredRevision.ToString(CultureInfo.InvariantCulture);
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Collects every normalized record type seen at each owner name across both desired and
    /// observed rows, then flags names where a CNAME shares the owner with another type.
    /// </summary>
    private static (List<string> Notes, HashSet<string> BlockedNameKeys) DetectCnameCoexistence(
        List<DNSRecordEntity> desired,
        List<DNSRecordEntity> observed,
        string                zoneDNSName)
    {
        // Owner keys are compared case-insensitively here, while the returned blocked set compares
        // ordinally; the keys stored are the normalized ones, so both sides use the same text.
        var byName = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        void Add(string name, string type)
        {
            // Names are normalized against the zone so relative and absolute spellings of the same
            // owner land in one bucket.
            string rrsetNameKey = DNSZoneRecordClassifier.NormalizeRrsetName(name, zoneDNSName);

            if (!byName.TryGetValue(rrsetNameKey, out HashSet<string>? set))
            {
                set        = new HashSet<string>(StringComparer.Ordinal);
                byName[rrsetNameKey] = set;
            }

            // Types are stored in normalized form and the set drops repeats, so two CNAME rows at
            // one owner still count as one type.
            set.Add(DNSZoneRecordClassifier.NormalizeType(type));
        }

        foreach (DNSRecordEntity r in desired)
        {
            Add(r.Name, r.RecordType);
        }

        foreach (DNSRecordEntity r in observed)
        {
            Add(r.Name, r.RecordType);
        }

        var blocked = new HashSet<string>(StringComparer.Ordinal);
        var notes   = new List<string>();

        foreach ((string ownerKey, HashSet<string> types) in byName)
        {
            // The check is against the literal "CNAME" and needs at least two distinct types; for
            // example {CNAME, A} is blocked, while {CNAME} alone or {A, AAAA} is not.
            if (types.Contains("CNAME") && types.Count > 1)
            {
                blocked.Add(ownerKey);
                notes.Add($"CNAME cannot coexist with other record types at owner \"{ownerKey}\" (DNS). Resolve before sync.");
            }
        }

        return (notes, blocked);
    }

    /// <summary>
    /// Produces one drift entry per RRset that appears on either side, deciding its class and the
    /// operations that would bring the provider in line with the catalogue.
    /// </summary>
    private static IReadOnlyList<RrsetDriftDto> BuildRrsetDrifts(
        Guid                 providerId,
        List<DNSRecordEntity> desired,
        List<DNSRecordEntity> observed,
        string                zoneDNSName,
        bool                 observationStale,
        HashSet<string>      blockedNameKeys)
    {
        // An RRset key is the pair of normalized owner name and normalized type, so all values of
        // one name and type are compared together.
        static (string RrsetNameKey, string RrsetType) Key(DNSRecordEntity r, string z) =>
            (DNSZoneRecordClassifier.NormalizeRrsetName(r.Name, z), DNSZoneRecordClassifier.NormalizeType(r.RecordType));

        Dictionary<(string, string), List<DNSRecordEntity>> catalogueByRrset = desired
            .GroupBy(r => Key(r, zoneDNSName))
            .ToDictionary(g => g.Key, g => g.ToList());

        Dictionary<(string, string), List<DNSRecordEntity>> observedByRrset = observed
            .GroupBy(r => Key(r, zoneDNSName))
            .ToDictionary(g => g.Key, g => g.ToList());

        // The sorted set merges keys from both sides, dropping those present in both, and orders
        // them by name key and then type with ordinal comparison, so output order is stable.
        SortedSet<(string RrsetNameKey, string RrsetType)> allKeys = new(
            catalogueByRrset.Keys.Concat(observedByRrset.Keys),
            Comparer<(string, string)>.Create((a, b) =>
            {
                int c = string.Compare(a.Item1, b.Item1, StringComparison.Ordinal);

                return c == 0 ? string.Compare(a.Item2, b.Item2, StringComparison.Ordinal) : c;
            }));

        var outList = new List<RrsetDriftDto>();

        foreach ((string rrsetNameKey, string rrsetType) in allKeys)
        {
            catalogueByRrset.TryGetValue((rrsetNameKey, rrsetType), out List<DNSRecordEntity>? catRows);
            observedByRrset.TryGetValue((rrsetNameKey, rrsetType), out List<DNSRecordEntity>? provRows);
            // A key missing on one side becomes an empty list so the classification below can
            // count values without null checks.
            catRows ??= new List<DNSRecordEntity>();
            provRows ??= new List<DNSRecordEntity>();

            // Every key came from at least one dictionary, so one of the lists is non-empty; the
            // catalogue's spelling of name and type is preferred for display.
            string rrsetName = catRows.Count > 0 ? catRows[0].Name : provRows[0].Name;
            string typeOut = catRows.Count > 0 ? catRows[0].RecordType : provRows[0].RecordType;

            bool blocked = blockedNameKeys.Contains(rrsetNameKey);

            // Snapshots keep the raw content, sorted ordinally, and every row including any that
            // normalize to the same value.
            List<CatalogueValueSnapshotDto> catSnap = catRows
                .OrderBy(r => r.Content, StringComparer.Ordinal)
                .Select(r => new CatalogueValueSnapshotDto(r.Id, r.Content, r.TtlSeconds))
                .ToList();

            List<ObservedValueSnapshotDto> obsSnap = provRows
                .OrderBy(r => r.Content, StringComparer.Ordinal)
                .Select(r => new ObservedValueSnapshotDto(r.Content, r.TtlSeconds))
                .ToList();

            // Values are matched by normalized content; when several rows normalize alike, only
            // the first in snapshot order stands for them in the comparison.
            Dictionary<string, CatalogueValueSnapshotDto> catByContent = catSnap
                .GroupBy(s => NormalizeContent(s.Content, rrsetType), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            Dictionary<string, ObservedValueSnapshotDto> obsByContent = obsSnap
                .GroupBy(s => NormalizeContent(s.Content, rrsetType), StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            var catKeys = catByContent.Keys.ToHashSet(StringComparer.Ordinal);
            var obsKeys = obsByContent.Keys.ToHashSet(StringComparer.Ordinal);

            string driftClass;
            List<DNSSyncValueOpDto> ops;

            // A blocked RRset gets no operations at all, whatever its value sets look like; this
            // check comes first so conflicts always take precedence.
            if (blocked)
            {
                driftClass = DNSZoneDriftReportService.ClassBlocked;
                ops        = new List<DNSSyncValueOpDto>();
            }
            else if (catKeys.Count == 0 && obsKeys.Count > 0)
            {
                // Nothing desired but something observed: every observed snapshot gets a delete,
                // including rows whose content normalizes alike.
                driftClass = DNSZoneDriftReportService.ClassOnlyOnProvider;
                ops        = new List<DNSSyncValueOpDto>();

                foreach (ObservedValueSnapshotDto? o in obsSnap)
                {
                    ops.Add(new DNSSyncValueOpDto(
                                DNSSyncValueOpIds.Compute(providerId, rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpDelete, o.Content),
                                rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpDelete, o.Content, o.TtlSeconds, true, null));
                }
            }
            else if (catKeys.Count > 0 && obsKeys.Count == 0)
            {
                // Desired but nothing observed: every catalogue snapshot becomes an add carrying
                // its catalogue TTL.
                driftClass = DNSZoneDriftReportService.ClassOnlyInDatabase;
                ops        = new List<DNSSyncValueOpDto>();

                foreach (CatalogueValueSnapshotDto? c in catSnap)
                {
                    ops.Add(new DNSSyncValueOpDto(
                                DNSSyncValueOpIds.Compute(providerId, rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpAdd, c.Content),
                                rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpAdd, c.Content, c.TtlSeconds, false, null));
                }
            }
            else if (!catKeys.SetEquals(obsKeys))
            {
                driftClass = DNSZoneDriftReportService.ClassValueSetDivergence;
                ops        = new List<DNSSyncValueOpDto>();

                // Deletes are emitted before adds; the boolean argument is true only for delete
                // operations.
                foreach (string k in obsKeys)
                {
                    if (catKeys.Contains(k))
                    {
                        continue;
                    }

                    ObservedValueSnapshotDto o = obsByContent[k];

                    ops.Add(new DNSSyncValueOpDto(
                                DNSSyncValueOpIds.Compute(providerId, rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpDelete, o.Content),
                                rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpDelete, o.Content, o.TtlSeconds, true, null));
                }

                foreach (string k in catKeys)
                {
                    if (obsKeys.Contains(k))
                    {
                        continue;
                    }

                    CatalogueValueSnapshotDto c = catByContent[k];

                    ops.Add(new DNSSyncValueOpDto(
                                DNSSyncValueOpIds.Compute(providerId, rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpAdd, c.Content),
                                rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpAdd, c.Content, c.TtlSeconds, false, null));
                }
            }
            else
            {
                // With equal value sets, every content key exists in both dictionaries, so the
                // direct lookups below cannot miss.
                bool anyTtlMismatch = false;

                foreach (string contentKey in catKeys)
                {
                    CatalogueValueSnapshotDto     cat = catByContent[contentKey];
                    ObservedValueSnapshotDto obs = obsByContent[contentKey];

                    int? catalogueTtl = cat.TtlSeconds;
                    int? providerTtl = obs.TtlSeconds;

                    // TTL agreement is decided by DNSCatalogueObservationTtl.Aligned, which
                    // receives both nullable TTLs, so treating a missing TTL is left to that
                    // helper.
                    if (!DNSCatalogueObservationTtl.Aligned(catalogueTtl, providerTtl))
                    {
                        anyTtlMismatch = true;
                    }
                }

                if (anyTtlMismatch)
                {
                    driftClass = DNSZoneDriftReportService.ClassTtlMismatch;
                    ops        = new List<DNSSyncValueOpDto>();

                    // A second pass emits one TTL update per misaligned value, in ordinal content
                    // order, carrying the catalogue TTL as the target and the provider TTL as the
                    // last argument.
                    foreach (string contentKey in catKeys.OrderBy(x => x, StringComparer.Ordinal))
                    {
                        CatalogueValueSnapshotDto     cat = catByContent[contentKey];
                        ObservedValueSnapshotDto obs = obsByContent[contentKey];

                        int? catalogueTtl = cat.TtlSeconds;
                        int? providerTtl = obs.TtlSeconds;

                        if (DNSCatalogueObservationTtl.Aligned(catalogueTtl, providerTtl))
                        {
                            continue;
                        }

                        ops.Add(new DNSSyncValueOpDto(
                                    DNSSyncValueOpIds.Compute(providerId, rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpUpdateTtl, cat.Content),
                                    rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpUpdateTtl, cat.Content,
                                    catalogueTtl, false, providerTtl));
                    }
                }
                else
                {
                    // Same values and aligned TTLs everywhere is the only path that reports
                    // InSync.
                    driftClass = DNSZoneDriftReportService.ClassInSync;
                    ops        = new List<DNSSyncValueOpDto>();
                }
            }

            // Both snapshot lists are reported in full even when only a few values drive the
            // operations.
            outList.Add(new RrsetDriftDto(
                            rrsetName,
                            typeOut,
                            rrsetNameKey,
                            driftClass,
                            catSnap,
                            obsSnap,
                            ops));
        }

        return outList;
    }

    /// <summary>
    /// Narrows an existing report so each RRset keeps only the proposed operations that match
    /// pending drafts or running record tasks; classes and snapshots are left unchanged.
    /// </summary>
    public async Task<ZoneDriftReportResponse?> FilterReportForDraftPendingOpsAsync(
        ZoneDriftReportResponse       report,
        string                          DNSName,
        CancellationToken               ct = default)
    {
        var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        try
        {
            // Selectors are collected from two sources: draft items for this domain, and running
            // DNS record tasks.
            var selectors = new List<PendingOpSelector>();

            DNSDomainEntity? domain =
                await db.DNSDomains.AsNoTracking()
                    .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
                    .ConfigureAwait(false);

            // When the domain is not found, draft selectors are skipped, but running tasks are
            // still examined.
            if (domain != null)
            {
                IReadOnlyList<DNSRecordDraftItem> draftItems =
                    await DNSRecordDraftProjection.LoadDraftItemsAsync(db, domain.Id, ct).ConfigureAwait(false);

                if (draftItems.Count > 0)
                {
                    // Current zone rows are loaded only when drafts exist and are passed as hints
                    // to the selector builder.
                    List<DNSRecordEntity> zoneRecordsForHints = await db.DNSRecords.AsNoTracking()
                        .Where(r => r.IdDNSDomain == domain.Id && r.DeletedAt == null)
                        .ToListAsync(ct)
                        .ConfigureAwait(false);

                    var pairs = new List<(string RrsetNameKey, string RrsetType, string Kind, string Content)>();

                    // NormalizeContent is passed in so draft selectors use the same content
                    // normalization as the comparison at the end.
                    DNSRecordDraftProjection.AddPendingOpSelectorsFromDraftItems(
                        draftItems,
                        DNSName,
                        pairs,
                        NormalizeContent,
                        zoneRecordsForHints);

                    selectors.AddRange(pairs.Select(s => new PendingOpSelector(s.RrsetNameKey, s.RrsetType, s.Kind, s.Content)));
                }
            }

            // Only the 500 most recently created running create, update and delete tasks are read,
            // from all domains; domain matching happens per task below.
            List<AlreLioTaskEntity> taskRows = await db.Tasks.AsNoTracking()
                                                        .Where(t => t.Status == AlreLioTaskStatus.Running
                                                                    && (t.TaskType == AlreLioTaskTypes.DNSRecordCreate
                                                                        || t.TaskType == AlreLioTaskTypes.DNSRecordUpdate
                                                                        || t.TaskType == AlreLioTaskTypes.DNSRecordDelete))
                                                        .OrderByDescending(t => t.CreatedAt)
                                                        .Take(500)
                                                        .ToListAsync(ct)
                                                        .ConfigureAwait(false);

            foreach (AlreLioTaskEntity t in taskRows)
            {
                switch (t.TaskType)
                {
                    case AlreLioTaskTypes.DNSRecordCreate:
                    {
                        // A create task contributes add and TTL-update selectors for the record's
                        // current content, provided the payload names this zone and the record
                        // still exists undeleted.
                        var dto = JsonSerializer.Deserialize(t.PayloadJson, DNSJsonContext.Default.DNSRecordCreatePayloadDto);

                        if (dto == null || !string.Equals(dto.DNSName, DNSName, StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }

                        DNSRecordEntity? row = await db.DNSRecords.AsNoTracking()
                                                   .FirstOrDefaultAsync(r => r.Id == dto.RecordId && r.DeletedAt == null, ct)
                                                   .ConfigureAwait(false);

                        if (row == null)
                        {
                            break;
                        }

                        string rrsetNameKey = DNSZoneRecordClassifier.NormalizeRrsetName(row.Name, DNSName);
                        string rrsetType = DNSZoneRecordClassifier.NormalizeType(row.RecordType);

                        selectors.Add(new PendingOpSelector(rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpAdd, NormalizeContent(row.Content, rrsetType)));
                        selectors.Add(new PendingOpSelector(rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpUpdateTtl,
                                      NormalizeContent(row.Content, rrsetType)));

                        break;
                    }

                    case AlreLioTaskTypes.DNSRecordDelete:
                    {
                        var dto = JsonSerializer.Deserialize(t.PayloadJson, DNSJsonContext.Default.DNSRecordDeletePayloadDto);

                        if (dto == null || !string.Equals(dto.DNSName, DNSName, StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }

                        // A delete task takes name, type and content from its previous-state JSON,
                        // falling back to an empty object, and contributes a single delete
                        // selector.
                        var rollback = JsonSerializer.Deserialize(t.PreviousStateJson ?? "{}", DNSJsonContext.Default.DNSRecordRollbackDto);

                        if (rollback == null)
                        {
                            break;
                        }

                        string rrsetNameKey = DNSZoneRecordClassifier.NormalizeRrsetName(rollback.Name, DNSName);
                        string rrsetType = DNSZoneRecordClassifier.NormalizeType(rollback.RecordType);

                        selectors.Add(new PendingOpSelector(rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpDelete, NormalizeContent(rollback.Content, rrsetType)));

                        break;
                    }
                    case AlreLioTaskTypes.DNSRecordUpdate:
                    {
                        // Update payloads are parsed loosely: a blank payload becomes an empty
                        // object, and the record is found only through a GUID-valued "id"
                        // property, without checking the zone name.
                        using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(t.PayloadJson) ? "{}" : t.PayloadJson);

                        if (!doc.RootElement.TryGetProperty("id", out JsonElement idEl)
                            || !idEl.TryGetGuid(out Guid recordId))
                        {
                            break;
                        }

                        DNSRecordEntity? row = await db.DNSRecords.AsNoTracking()
                                                   .FirstOrDefaultAsync(r => r.Id == recordId && r.DeletedAt == null, ct)
                                                   .ConfigureAwait(false);

                        if (row == null)
                        {
                            break;
                        }

                        string rrsetNameKey = DNSZoneRecordClassifier.NormalizeRrsetName(row.Name, DNSName);
                        string rrsetType = DNSZoneRecordClassifier.NormalizeType(row.RecordType);

                        // An update contributes add and TTL-update selectors for the record as it
                        // stands now, plus a delete selector for its previous state when that
                        // state can be read.
                        selectors.Add(new PendingOpSelector(rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpAdd, NormalizeContent(row.Content, rrsetType)));
                        selectors.Add(new PendingOpSelector(rrsetNameKey, rrsetType, DNSZoneDriftReportService.OpUpdateTtl,
                                      NormalizeContent(row.Content, rrsetType)));

                        var previousState = JsonSerializer.Deserialize(t.PreviousStateJson ?? "{}", DNSJsonContext.Default.DNSRecordRollbackDto);

                        if (previousState != null)
                        {
                            string previousRrsetNameKey = DNSZoneRecordClassifier.NormalizeRrsetName(previousState.Name, DNSName);
                            string previousRrsetType = DNSZoneRecordClassifier.NormalizeType(previousState.RecordType);

                            selectors.Add(new PendingOpSelector(
                                              previousRrsetNameKey,
                                              previousRrsetType,
                                              DNSZoneDriftReportService.OpDelete,
                                              NormalizeContent(previousState.Content, previousRrsetType)));
                        }

                        break;
                    }
                }
            }

            // With no selectors the report is returned as given, so every proposed operation is
            // kept rather than all being removed.
            if (selectors.Count == 0)
            {
                return report;
            }

            // Records use with-expressions, so the input report is left unchanged and a filtered
            // copy is returned.
            var providers = report.Providers.Select(pr =>
            {
                var rrsets = pr.Rrsets.Select(rr =>
                {
                    // The type is normalized again here because RrsetType in the report holds the
                    // display spelling, while selectors hold normalized types.
                    string rrsetNameKey = rr.RrsetNameKey, rrsetType = DNSZoneRecordClassifier.NormalizeType(rr.RrsetType);

                    // An operation survives only if some selector matches its kind, name key, type
                    // and normalized content; an RRset can therefore end up with an empty
                    // operation list.
                    List<DNSSyncValueOpDto> kept = rr.ProposedValueOps.Where(op =>
                                                            selectors.Any(s => s.Kind == op.Kind
                                                                               && s.RrsetNameKey == rrsetNameKey
                                                                               && s.RrsetType == rrsetType
                                                                               && s.ContentNorm == NormalizeContent(
                                                                                   op.Content, rrsetType))) // TTL intentionally ignored.
                                                        .ToList();

                    return rr with { ProposedValueOps = kept };
                }).ToList();

                return pr with { Rrsets = rrsets };
            }).ToList();

            return report with { Providers = providers };
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Both the report comparison and the selector matching run through this single helper, so
    /// content that normalizes alike matches in both places.
    /// </summary>
    private static string NormalizeContent(string content, string recordTypeUpper) =>
        DNSRdataNormalizer.NormalizeComparableContent(content, recordTypeUpper);

    /// <summary>
    /// Identifies one pending change by RRset key, operation kind and normalized content; TTL is
    /// deliberately not part of it.
    /// </summary>
    private sealed record PendingOpSelector(
        string RrsetNameKey,
        string RrsetType,
        string Kind,
        string ContentNorm);

    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    /// <summary>
    /// These class names are emitted verbatim in the report's drift class field.
    /// </summary>
    private const string ClassInSync              = "InSync";
    private const string ClassOnlyInDatabase      = "OnlyInDatabase";
    private const string ClassOnlyOnProvider      = "OnlyOnProvider";
    private const string ClassValueSetDivergence  = "ValueSetDivergence";
    private const string ClassTtlMismatch         = "TtlMismatch";
    private const string ClassBlocked             = "Blocked";

    /// <summary>
    /// Operation kinds are passed into DNSSyncValueOpIds.Compute and compared against selector
    /// kinds, so renaming one changes both the id inputs and the matching.
    /// </summary>
    private const string OpAdd         = "AddOnProvider";
    private const string OpDelete      = "DeleteOnProvider";
    private const string OpUpdateTtl   = "UpdateTtlOnProvider";
}
