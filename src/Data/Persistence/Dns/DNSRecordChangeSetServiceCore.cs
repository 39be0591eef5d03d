/*
 * Keeps one draft of staged DNS record creates, updates, deletes and imports per zone as a JSON
 * task row, overlays it on the stored records to show the effective state, and turns it into an
 * execution task on launch. Read paths open a fresh context, load the domain, its undeleted
 * records and the draft, merge them in BuildEffectiveRows, then compare the result with provider
 * observations or a drift report. Staging methods edit the draft list and store it through
 * PersistDraftAsync. LaunchAsync swaps the draft row for a pending execute task, which
 * TryExecuteNextPendingTaskAsync claims and ExecuteTaskAsync replays, recording progress after
 * every step.
 */
using AlreLio.Api.Auth;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Data.Persistence.Tasks;
using AlreLio.DNS.Sync;
using AlreLio.Persistence;
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Requests;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>
/// Orchestrates DNS change-sets: compares Database draft state with live resolver observations
/// and executes staged changes through catalogue mutation services.
/// </summary>
public sealed partial class DNSRecordChangeSetService : IDNSRecordChangeSetService
{
    /// <summary>
    /// Every method creates its own short-lived contexts from this factory and disposes them before
    /// returning, so no tracked entity is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly ICatalogueDNSRecordMutationService _mutations;
    /// <summary>
    /// Supplies drift reports in two ways: computed from current state by zone name, or built from
    /// a domain plus a caller-supplied row list, which the plan and launch paths use to feed in the
    /// draft's desired rows.
    /// </summary>
    private readonly IDNSZoneDriftReportService _reconciliation;
    /// <summary>
    /// Used only by ExecuteKeepDbSyncApplyAsync, which inserts an apply ticket, runs it, and marks
    /// it failed if running throws.
    /// </summary>
    private readonly IDNSZoneSyncApplyWorkflow _syncWorkflow;
    /// <summary>
    /// Used only by PromoteExternalRecordAsync, which hands it the promotion as a delegate together
    /// with a payload and a rollback snapshot.
    /// </summary>
    private readonly ITaskTrackingService _taskTracking;
    private readonly ILogger<DNSRecordChangeSetService> _logger;
    /// <summary>
    /// Joins the parts of every composite key built in this class, so adjacent parts such as owner
    /// and type stay separated and two different pairs cannot produce the same joined string.
    /// </summary>
    private const string KeySeparator = "\u001f";

    public DNSRecordChangeSetService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        ICatalogueDNSRecordMutationService mutations,
        IDNSZoneDriftReportService reconciliation,
        IDNSZoneSyncApplyWorkflow syncWorkflow,
        ITaskTrackingService taskTracking,
        ILogger<DNSRecordChangeSetService> logger)
    {
        _dbFactory = dbFactory;
        _mutations = mutations;
        _reconciliation = reconciliation;
        _syncWorkflow = syncWorkflow;
        _taskTracking = taskTracking;
        _logger = logger;
    }

    /// <summary>
    /// Returns the zone's records as they will look once the draft is applied, each with a
    /// catalogue sync state; an unknown zone gives an empty list rather than an error. One drift
    /// report is computed up front and shared by every row.
    /// </summary>
    public async Task<IReadOnlyList<DNSRecordResponse>> ListEffectiveAsync(string DNSName, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await FindDomainAsync(db, DNSName, ct).ConfigureAwait(false);
        if (domain is null)
        {
            return Array.Empty<DNSRecordResponse>();
        }

        var baseRows = await LoadBaseRowsAsync(db, domain.Id, ct).ConfigureAwait(false);

        var draft = await LoadDraftAsync(db, domain, ct).ConfigureAwait(false);
        var rows = BuildEffectiveRows(baseRows, draft).ToList();
        var report = await _reconciliation.ComputeReportAsync(DNSName, ct).ConfigureAwait(false);

        return rows
            .Select(r =>
            {
                // Local SOA rows are returned with the state BuildEffectiveRows gave them and are
                // never passed to the classifier.
                if (r.Origin == DNSRecordOrigin.Local &&
                    string.Equals(NormalizeType(r.RecordType), "SOA", StringComparison.Ordinal))
                {
                    return r;
                }

                // The classifier works on entities, so each response row is turned back into a
                // bare entity; any pending push is passed as a flag so staged rows can be told
                // apart from settled ones.
                var resolvedSync =
                    DNSCatalogueSyncClassifier.Resolve(
                        ToEntityForSyncClassification(r, domain.Id),
                        r.PendingPush != DNSRecordPendingPushKind.None,
                        DNSName,
                        report);

                return r with { CatalogueSyncState = resolvedSync };
            })
            .ToList();
    }

    /// <summary>
    /// Builds the whole effective list and then picks one row, so it costs as much as
    /// ListEffectiveAsync; an unknown zone or id gives null.
    /// </summary>
    public async Task<DNSRecordResponse?> FindEffectiveAsync(string DNSName, Guid recordId, CancellationToken ct = default)
    {
        var rows = await ListEffectiveAsync(DNSName, ct).ConfigureAwait(false);
        return rows.FirstOrDefault(r => r.Id == recordId);
    }

    /// <summary>
    /// Lists the values providers were seen serving for the selected record's owner and type,
    /// merging identical values seen by several providers into one entry with all their sources,
    /// and flags the entry equal to the selected record.
    /// </summary>
    public async Task<IReadOnlyList<DNSRecordProviderObservationResponse>> ListProviderObservationsAsync(
        string DNSName,
        Guid recordId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await FindDomainAsync(db, DNSName, ct).ConfigureAwait(false);
        if (domain is null)
        {
            return Array.Empty<DNSRecordProviderObservationResponse>();
        }

        var baseRows = await LoadBaseRowsAsync(db, domain.Id, ct).ConfigureAwait(false);

        var draft = await LoadDraftAsync(db, domain, ct).ConfigureAwait(false);
        var effectiveRows = BuildEffectiveRows(baseRows, draft).ToList();
        var selected = effectiveRows.FirstOrDefault(r => r.Id == recordId);

        if (selected is null)
        {
            return Array.Empty<DNSRecordProviderObservationResponse>();
        }

        // A record that exists only as a staged create has never been pushed, so no provider can
        // have served it and the list is empty.
        var selectedExistsInBase = baseRows.Any(r => r.Id == recordId);
        if (!selectedExistsInBase && selected.PendingPush == DNSRecordPendingPushKind.Create)
        {
            return Array.Empty<DNSRecordProviderObservationResponse>();
        }

        // Owner and type are compared case-insensitively in the query; content is not filtered
        // here because comparable content needs the normalizer, which only runs in memory below.
        var externalRows = await db.DNSRecords
            .AsNoTracking()
            .Include(r => r.SourceProvider)
            .Where(r => r.IdDNSDomain == domain.Id &&
                        r.DeletedAt == null &&
                        r.Origin == DNSRecordOrigin.External &&
                        r.Name.ToLower() == selected.Name.ToLower() &&
                        r.RecordType.ToLower() == selected.RecordType.ToLower())
            .OrderBy(r => r.Content).ThenBy(r => r.Priority).ThenBy(r => r.SourceProvider.ServerAddress)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // Only TXT observations are narrowed to the selected content, since one owner can hold
        // many unrelated TXT strings; for other types every value of the RRset is returned so
        // differing values show up as mismatches.
        if (NormalizeType(selected.RecordType) == "TXT")
        {
            var selectedContent = NormalizeContent(selected.Content, "TXT");
            externalRows = externalRows
                .Where(r => NormalizeContent(r.Content, "TXT") == selectedContent)
                .ToList();
        }

        // Groups by normalized owner, type, content, priority and TTL; e.g. the same MX value with
        // priority 10 and TTL 300 seen by two providers becomes one entry with two sources, while
        // a third provider reporting TTL 600 forms a separate entry.
        return externalRows
            .GroupBy(BuildProviderObservationGroupKey)
            .Select(g =>
            {
                var first = g.First();
                // The group's first row supplies the displayed values; MX content is split into
                // exchange and priority through the codec, other types are only trimmed.
                var (apiContent, apiPriority) = ToApiValue(first.RecordType, first.Content, first.Priority);
                return new DNSRecordProviderObservationResponse(
                    first.Name,
                    first.RecordType,
                    apiContent,
                    apiPriority,
                    first.TtlSeconds,
                    SameRecordValue(ToResponse(first), selected),
                    g.Select(x => new DNSRecordProviderSourceResponse(
                            x.IdDNSProvider,
                            x.SourceProvider?.ServerAddress,
                            x.SourceProvider?.Name))
                        .Distinct()
                        .OrderBy(x => x.ServerAddress, StringComparer.OrdinalIgnoreCase)
                        .ToArray());
            })
            .OrderByDescending(x => x.MatchesSelectedRecord)
            .ThenBy(x => x.Priority)
            .ThenBy(x => x.Content, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// For each provider linked to the zone, lists every external record that provider serves in
    /// the zone, marking rows in the same RRset as the selected record and rows equal to it in
    /// value; a linked provider with no rows still appears with an empty array.
    /// </summary>
    public async Task<IReadOnlyList<DNSProviderComparisonProviderResponse>> ListProviderComparisonAsync(
        string DNSName,
        Guid recordId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await FindDomainAsync(db, DNSName, ct).ConfigureAwait(false);
        if (domain is null)
        {
            return Array.Empty<DNSProviderComparisonProviderResponse>();
        }

        var baseRows = await LoadBaseRowsAsync(db, domain.Id, ct).ConfigureAwait(false);

        var draft = await LoadDraftAsync(db, domain, ct).ConfigureAwait(false);
        var effectiveRows = BuildEffectiveRows(baseRows, draft).ToList();
        var selected = effectiveRows.FirstOrDefault(r => r.Id == recordId);

        if (selected is null)
        {
            return Array.Empty<DNSProviderComparisonProviderResponse>();
        }

        // Links with DeletedAt set are excluded; providers are ordered by display name, falling
        // back to server address, then type and id so the order is stable.
        var attachedProviders = await db.DNSDomainProviderLinks
            .AsNoTracking()
            .Include(x => x.DNSProvider)
            .Where(x => x.IdDNSDomain == domain.Id && x.DeletedAt == null)
            .Select(x => x.DNSProvider)
            .OrderBy(p => p.Name ?? p.ServerAddress ?? string.Empty)
            .ThenBy(p => p.ProviderType)
            .ThenBy(p => p.Id)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        if (attachedProviders.Count == 0)
        {
            return Array.Empty<DNSProviderComparisonProviderResponse>();
        }

        // All external rows of the zone are loaded in one query and split by provider in memory,
        // instead of one query per provider.
        var externalRows = await db.DNSRecords
            .AsNoTracking()
            .Where(r => r.IdDNSDomain == domain.Id &&
                        r.DeletedAt == null &&
                        r.Origin == DNSRecordOrigin.External &&
                        r.IdDNSProvider != null)
            .OrderBy(r => r.Name).ThenBy(r => r.RecordType).ThenBy(r => r.Content).ThenBy(r => r.Priority)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        // The selected values are normalized once here and reused for every row; TTL is
        // deliberately not part of either match below.
        var selectedType = NormalizeType(selected.RecordType);
        var selectedName = selected.Name;
        var selectedContent = NormalizeContent(selected.Content, selectedType);
        var selectedPriority = selected.Priority;

        var rowsByProvider = externalRows
            .Where(r => r.IdDNSProvider.HasValue)
            .GroupBy(r => r.IdDNSProvider!.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        return attachedProviders
            .Select(provider =>
            {
                // TryGetValue leaves providerRows null for a provider with no observations, so it
                // is replaced by an empty list.
                rowsByProvider.TryGetValue(provider.Id, out var providerRows);
                providerRows ??= new List<DNSRecordEntity>();

                var rows = providerRows
                    .Select(row =>
                    {
                        var rowType = NormalizeType(row.RecordType);
                        var isSameRrset =
                            string.Equals(rowType, selectedType, StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(row.Name, selectedName, StringComparison.OrdinalIgnoreCase);
                        // A record match also needs equal normalized content and the same stored
                        // priority; e.g. an A row with the same owner but a different address is
                        // same-RRset yet not a match.
                        var isSameRecord =
                            isSameRrset &&
                            string.Equals(NormalizeContent(row.Content, rowType), selectedContent, StringComparison.Ordinal) &&
                            row.Priority == selectedPriority;
                        var (rowApiContent, rowApiPriority) = ToApiValue(row.RecordType, row.Content, row.Priority);

                        return new DNSProviderComparisonRecordResponse(
                            row.Name,
                            row.RecordType,
                            rowApiContent,
                            rowApiPriority,
                            row.TtlSeconds,
                            isSameRrset,
                            isSameRecord);
                    })
                    .OrderByDescending(r => r.MatchesSelectedRecord)
                    .ThenByDescending(r => r.IsSameRrsetAsSelected)
                    .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.RecordType, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(r => r.Content, StringComparer.Ordinal)
                    .ThenBy(r => r.Priority)
                    .ToArray();

                return new DNSProviderComparisonProviderResponse(
                    provider.Id,
                    DNSProviderTypeJsonConverter.ToJsonValue(provider.ProviderType),
                    provider.Name,
                    provider.ServerAddress,
                    rows);
            })
            .ToList();
    }

    /// <summary>
    /// Validates and normalizes input, then appends a Create item with a fresh id to the zone's
    /// draft and saves it; nothing reaches the catalogue or providers until launch. Throws for an
    /// unknown zone, invalid input or a second SOA.
    /// </summary>
    public async Task<DNSRecordResponse> StageCreateAsync(
        string DNSName,
        CreateDNSRecordRequest request,
        string requestedBy,
        CancellationToken ct = default)
    {
        // Input is validated before any database work, so bad input fails without opening a
        // context.
        var (name, recordType, content, priority) = NormalizeMutationInput(request.Name, request.RecordType, request.Content, request.Priority);
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await FindDomainAsync(db, DNSName, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");
        var baseRows = await LoadBaseRowsAsync(db, domain.Id, ct).ConfigureAwait(false);
        var draft = await LoadOrCreateDraftAsync(db, domain, ct).ConfigureAwait(false);
        EnsureSoaCanBeStaged(recordType, null, baseRows, draft.Items);

        // This id becomes the catalogue id on launch, because ApplyChangeAsync passes the item's
        // RecordId to AddAsync.
        var id = Guid.NewGuid();
        // Staged records are always Local with no source provider, whatever the request holds.
        var snapshot = new DNSRecordDraftSnapshot(
            id,
            name,
            recordType,
            content,
            request.TtlSeconds,
            DNSRecordOrigin.Local,
            null,
            null,
            priority);

        draft.Items.Add(new DNSRecordDraftItem(
            id,
            DNSRecordDraftAction.Create,
            null,
            snapshot,
            DateTime.UtcNow));
        await PersistDraftAsync(db, domain, draft, requestedBy, ct).ConfigureAwait(false);

        return ToResponse(snapshot, DNSRecordPendingPushKind.Create);
    }

    /// <summary>
    /// Records an edit in the draft. If the record already has a draft item, that item is rewritten
    /// in place; otherwise a new Update item captures the stored row as its before-state. Throws
    /// for staged deletes, staged imports, unknown records and external records.
    /// </summary>
    public async Task<DNSRecordResponse> StageUpdateAsync(
        string DNSName,
        Guid recordId,
        UpdateDNSRecordRequest request,
        string requestedBy,
        CancellationToken ct = default)
    {
        var (name, recordType, content, priority) = NormalizeMutationInput(request.Name, request.RecordType, request.Content, request.Priority);
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await FindDomainAsync(db, DNSName, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");
        var baseRows = await LoadBaseRowsAsync(db, domain.Id, ct).ConfigureAwait(false);
        var draft = await LoadOrCreateDraftAsync(db, domain, ct).ConfigureAwait(false);
        EnsureSoaCanBeStaged(recordType, recordId, baseRows, draft.Items);

        // The draft holds at most one item per record id through these methods; later edits
        // replace the earlier item instead of adding another.
        var existingIndex = draft.Items.FindIndex(x => x.RecordId == recordId);
        if (existingIndex >= 0)
        {
            var existing = draft.Items[existingIndex];
            if (existing.Action == DNSRecordDraftAction.Delete)
            {
                throw new InvalidOperationException("Record is already staged for deletion.");
            }

            if (existing.Action == DNSRecordDraftAction.Import)
            {
                throw new InvalidOperationException("Import operations cannot be edited before launch.");
            }

            // The original before-state is carried over, so after several edits the item still
            // compares against the stored row, not against the previous edit.
            var before = existing.Before;
            var updated = new DNSRecordDraftSnapshot(
                recordId,
                name,
                recordType,
                content,
                request.TtlSeconds,
                DNSRecordOrigin.Local,
                null,
                null,
                priority);
            // Editing a staged create keeps it a Create because the record does not exist in the
            // catalogue yet; e.g. create then update yields one Create carrying the latest values.
            var action = existing.Action == DNSRecordDraftAction.Create
                ? DNSRecordDraftAction.Create
                : DNSRecordDraftAction.Update;

            draft.Items[existingIndex] = new DNSRecordDraftItem(
                recordId,
                action,
                before,
                updated,
                DateTime.UtcNow);
            await PersistDraftAsync(db, domain, draft, requestedBy, ct).ConfigureAwait(false);
            return ToResponse(updated, action == DNSRecordDraftAction.Create ? DNSRecordPendingPushKind.Create : DNSRecordPendingPushKind.Update);
        }

        var baseRecord = baseRows.FirstOrDefault(r => r.Id == recordId);
        if (baseRecord is null)
        {
            throw new InvalidOperationException("DNS record was not found.");
        }

        // Provider-observed rows cannot be edited here; they have to be promoted to user-managed
        // rows first.
        if (baseRecord.Origin == DNSRecordOrigin.External)
        {
            throw new InvalidOperationException("External records from zone transfer cannot be edited.");
        }

        var before2 = ToSnapshot(baseRecord);
        var afterSnapshot = new DNSRecordDraftSnapshot(
            recordId,
            name,
            recordType,
            content,
            request.TtlSeconds,
            DNSRecordOrigin.Local,
            null,
            null,
            priority);

        draft.Items.Add(new DNSRecordDraftItem(
            recordId,
            DNSRecordDraftAction.Update,
            before2,
            afterSnapshot,
            DateTime.UtcNow));
        await PersistDraftAsync(db, domain, draft, requestedBy, ct).ConfigureAwait(false);

        return ToResponse(afterSnapshot, DNSRecordPendingPushKind.Update);
    }

    /// <summary>
    /// Stages a deletion. A staged create is dropped unless an external observation exists on its
    /// RRset, in which case it becomes a Delete of the created snapshot; an Update or Import item
    /// becomes a Delete of its before-state; an existing Delete is left as is and nothing is saved.
    /// </summary>
    public async Task StageDeleteAsync(string DNSName, Guid recordId, string requestedBy, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await FindDomainAsync(db, DNSName, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");
        var baseRows = await LoadBaseRowsAsync(db, domain.Id, ct).ConfigureAwait(false);
        var draft = await LoadOrCreateDraftAsync(db, domain, ct).ConfigureAwait(false);

        var existingIndex = draft.Items.FindIndex(x => x.RecordId == recordId);
        if (existingIndex >= 0)
        {
            var existing = draft.Items[existingIndex];
            if (existing.Action == DNSRecordDraftAction.Create)
            {
                var createdSnapshot = existing.After;
                if (createdSnapshot is not null && HasExternalObservationOnRrset(baseRows, createdSnapshot, domain.DNSName))
                {
                    draft.Items[existingIndex] = new DNSRecordDraftItem(
                        recordId,
                        DNSRecordDraftAction.Delete,
                        createdSnapshot,
                        null,
                        DateTime.UtcNow);
                }
                else
                {
                    // Removing the last item empties the draft, which PersistDraftAsync handles by
                    // deleting the draft row.
                    draft.Items.RemoveAt(existingIndex);
                }
            }
            else if (existing.Action != DNSRecordDraftAction.Delete)
            {
                // When the item carries no before-state, the stored row supplies it; if neither
                // exists the call throws.
                var beforeSnapshot = existing.Before
                    ?? baseRows.Where(r => r.Id == recordId).Select(ToSnapshot).FirstOrDefault()
                    ?? throw new InvalidOperationException("DNS record was not found.");
                draft.Items[existingIndex] = new DNSRecordDraftItem(
                    recordId,
                    DNSRecordDraftAction.Delete,
                    beforeSnapshot,
                    null,
                    DateTime.UtcNow);
            }
            else
            {
                return;
            }

            await PersistDraftAsync(db, domain, draft, requestedBy, ct).ConfigureAwait(false);
            return;
        }

        // Unlike updates, deletes are accepted for external rows as well, so values seen only on
        // providers can be staged for removal.
        var baseRecord = baseRows.FirstOrDefault(r => r.Id == recordId)
            ?? throw new InvalidOperationException("DNS record was not found.");

        draft.Items.Add(new DNSRecordDraftItem(
            recordId,
            DNSRecordDraftAction.Delete,
            ToSnapshot(baseRecord),
            null,
            DateTime.UtcNow));
        await PersistDraftAsync(db, domain, draft, requestedBy, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Converts an external row into a user-managed one immediately, not through the draft, by
    /// running the mutation service under the task tracker with a rollback snapshot of the external
    /// row; then reloads the row and returns it with a sync state.
    /// </summary>
    public async Task<DNSRecordResponse> PromoteExternalRecordAsync(
        string DNSName,
        Guid recordId,
        string requestedBy,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await FindDomainAsync(db, DNSName, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");
        var record = await db.DNSRecords
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == recordId && r.IdDNSDomain == domain.Id && r.DeletedAt == null, ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException("DNS record was not found.");
        if (record.Origin != DNSRecordOrigin.External)
        {
            throw new InvalidOperationException("Only external records from zone transfer can be imported as user-managed catalogue rows.");
        }

        var sourceProviderId = record.IdDNSProvider;
        // The rollback snapshot records the row exactly as loaded, with origin written as
        // "external", its source provider and its timestamps.
        var rollbackJson = JsonSerializer.Serialize(
            new DNSRecordRollbackDto(
                DNSName,
                record.Id,
                record.IdDNSDomain,
                record.Name,
                record.RecordType,
                record.Content,
                record.TtlSeconds,
                "external",
                record.IdDNSProvider,
                record.CreatedAt,
                record.UpdatedAt,
                record.DeletedAt,
                record.Priority),
            DNSJsonContext.Default.DNSRecordRollbackDto);
        var payloadJson = JsonSerializer.Serialize(new { RecordId = recordId });

        // The promotion runs as a delegate handed to the tracker, with the record id as payload
        // and the rollback snapshot.
        await _taskTracking.TrackAsync(
                "dns_record.update",
                requestedBy,
                payloadJson,
                rollbackJson,
                () => _mutations.PromoteExternalToUserManagedAsync(DNSName, recordId, ct),
                ct,
                AlreLioTaskStatus.Completed)
            .ConfigureAwait(false);

        // A new context reads the row after the mutation so the response reflects what was
        // written; FirstAsync throws if the row no longer exists.
        await using var reloadDb = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var promoted = await reloadDb.DNSRecords
            .AsNoTracking()
            .Include(r => r.SourceProvider)
            .FirstAsync(r => r.Id == recordId && r.IdDNSDomain == domain.Id && r.DeletedAt == null, ct)
            .ConfigureAwait(false);

        DNSRecordCatalogueSyncState syncState;
        // A row that had a source provider in a zone with exactly one provider link is reported as
        // FullSync without computing a report; otherwise a fresh drift report is computed and the
        // classifier decides.
        if (sourceProviderId.HasValue &&
            await reloadDb.DNSDomainProviderLinks
                .AsNoTracking()
                .CountAsync(l => l.IdDNSDomain == domain.Id, ct)
                .ConfigureAwait(false) == 1)
        {
            syncState = DNSRecordCatalogueSyncState.FullSync;
        }
        else
        {
            syncState = DNSCatalogueSyncClassifier.Resolve(
                promoted,
                false,
                DNSName,
                await _reconciliation.ComputeReportAsync(DNSName, ct).ConfigureAwait(false));
        }

        return ToResponse(promoted, DNSRecordPendingPushKind.None, syncState);
    }

    /// <summary>
    /// Returns the persisted DNS draft payload, or <c>null</c> when the domain was not found,
    /// has no draft task, or the draft holds no items.
    /// </summary>
    public async Task<DNSRecordDraftPayload?> GetDraftAsync(string DNSName, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await FindDomainAsync(db, DNSName, ct).ConfigureAwait(false);
        if (domain is null)
        {
            return null;
        }

        var draft = await LoadDraftAsync(db, domain, ct).ConfigureAwait(false);
        if (draft is null || draft.Items.Count == 0)
        {
            return null;
        }

        return draft;
    }

    /// <summary>
    /// Computes the exact operation list that would execute for the current domain + draft state.
    /// Returns <c>null</c> when the zone has no staged draft and no pending mismatch alignments.
    /// </summary>
    public async Task<DNSRecordCommitPlanPayload?> ComputeCommitPlanAsync(
        string DNSName,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Loaded with its Providers collection, unlike FindDomainAsync, because this domain entity
        // is handed to BuildReport.
        var domain = await db.DNSDomains
            .AsNoTracking()
            .Include(d => d.Providers)
            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
            .ConfigureAwait(false);
        if (domain is null)
        {
            return null;
        }

        var draft = await LoadDraftAsync(db, domain, ct).ConfigureAwait(false);
        var baseRows = await LoadBaseRowsAsync(db, domain.Id, ct).ConfigureAwait(false);

        var draftItems = draft?.Items ?? [];
        // Delete intents decide which provider-only delete ops survive: such an op is kept only
        // when the draft itself asked to delete that value.
        var deleteIntentKeys = BuildDeleteIntentKeys(domain.DNSName, draftItems);
        // The report is built from the stored rows with the draft applied, so its ops describe
        // what providers must change to match the catalogue after launch.
        var virtualRows = BuildVirtualRowsForSyncPlan(baseRows, draftItems, domain.Id);
        var report = _reconciliation.BuildReport(domain, virtualRows);
        var items = BuildCommitPlanItems(report, deleteIntentKeys);

        // If no report-driven items were produced but the draft has pending changes,
        // derive items directly from the draft itself.
        if (items.Count == 0 && draftItems.Count > 0)
        {
            items = BuildDraftOnlyCommitPlanItems(baseRows, draftItems);
        }

        // NoChange rows are listed for context but do not count as changes.
        var totalChanges = items.Count(x => x.Action != DNSRecordCommitPlanAction.NoChange);
        if (draftItems.Count == 0 && totalChanges == 0)
        {
            return null;
        }

        return new DNSRecordCommitPlanPayload(
            domain.DNSName,
            totalChanges,
            items,
            draft?.UpdatedAtUtc ?? DateTime.UtcNow);
    }

    /// <summary>
    /// Turns the draft and any outstanding drift into one pending execute task, deleting the draft
    /// row in the same save, and returns the task id and step count. Throws for an unknown zone, an
    /// open execute task for the zone, an unreadable draft, or nothing to do.
    /// </summary>
    public async Task<DNSRecordLaunchResult> LaunchAsync(string DNSName, string requestedBy, string? correlationId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await db.DNSDomains
            .Include(d => d.Providers)
            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

        // The open-task check, the draft read and the swap of draft row for execute task share one
        // transaction, so the draft is removed only if the execute task is saved with it.
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Execute tasks store the domain id in PreviousStateJson, which is how an open task for
        // this zone is found.
        if (await AlreLioOpenTaskLookup.HasOpenTaskByPreviousStateAsync(
                db,
                "dns_record.change_set.execute",
                domain.Id.ToString("D"),
                ct)
            .ConfigureAwait(false))
        {
            throw new InvalidOperationException("DNS changes are already being applied for this zone.");
        }

        var draftTask = await FindDraftTaskRowAsync(db, domain.Id, ct).ConfigureAwait(false);
        var draftItems = new List<DNSRecordDraftItem>();
        if (draftTask is not null)
        {
            var draft = DeserializeDraft(draftTask.PayloadJson)
                ?? throw new InvalidOperationException("Draft payload is invalid.");
            draftItems = draft.Items;
        }

        // Updates are split into delete-plus-create pairs here, so the worker replays a fixed list
        // in a known order.
        var executionChanges = ExpandExecutionChanges(draftItems);
        var deleteIntentKeys = BuildDeleteIntentKeys(domain.DNSName, draftItems);
        var baseRows = await LoadBaseRowsAsync(db, domain.Id, ct).ConfigureAwait(false);
        var virtualRows = BuildVirtualRowsForSyncPlan(baseRows, draftItems, domain.Id);
        var report = _reconciliation.BuildReport(domain, virtualRows);
        // Provider-only deletes the draft did not ask for are left out of this count, as they are
        // in the plan.
        var proposedSyncActions = CountProposedOps(report, deleteIntentKeys);

        if (executionChanges.Count == 0 && proposedSyncActions == 0)
        {
            throw new InvalidOperationException("No staged DNS changes or mismatch alignments found.");
        }

        var createdAt = DateTime.UtcNow;
        // All sync ops count as one step because they run as a single apply; e.g. 3 expanded
        // changes and 5 proposed ops give 4 total steps.
        var totalChanges = executionChanges.Count + (proposedSyncActions > 0 ? 1 : 0);

        var executionPayload = new DNSRecordExecutionPayload(
            domain.DNSName,
            draftTask?.Id ?? Guid.Empty,
            requestedBy,
            createdAt,
            executionChanges,
            new DNSRecordExecutionProgress(totalChanges, 0, null, null, createdAt),
            proposedSyncActions,
            null,
            null);

        var job = new AlreLioTaskEntity
        {
            Id = Guid.NewGuid(),
            TaskType = "dns_record.change_set.execute",
            Status = AlreLioTaskStatus.Pending,
            RequestedBy = requestedBy,
            PayloadJson = JsonSerializer.Serialize(executionPayload, DNSJsonContext.Default.DNSRecordExecutionPayload),
            PreviousStateJson = domain.Id.ToString("D"),
            CreatedAt = createdAt,
            StartedAt = null,
            CompletedAt = null,
            ErrorMessage = null,
            CorrelationId = correlationId
        };
        db.Tasks.Add(job);

        if (draftTask is not null)
        {
            db.Tasks.Remove(draftTask);
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        await tx.CommitAsync(ct).ConfigureAwait(false);

        // The returned count is the step total, not the number of proposed sync ops.
        return new DNSRecordLaunchResult(job.Id, executionPayload.Progress.TotalChanges);
    }

    /// <summary>
    /// Returns the execute task only if it belongs to the named zone, so a task id from another
    /// zone gives null.
    /// </summary>
    public async Task<AlreLioTaskEntity?> FindExecutionTaskAsync(string DNSName, Guid taskId, CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await FindDomainAsync(db, DNSName, ct).ConfigureAwait(false);
        if (domain is null)
        {
            return null;
        }

        return await db.Tasks
            .AsNoTracking()
            .FirstOrDefaultAsync(
                t => t.Id == taskId &&
                     t.TaskType == "dns_record.change_set.execute" &&
                     t.PreviousStateJson == domain.Id.ToString("D"),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Claims the oldest due pending change-set execution task and executes it.
    /// Returns <c>false</c> when no task was due or another worker claimed it first.
    /// </summary>
    public async Task<bool> TryExecuteNextPendingTaskAsync(CancellationToken ct = default)
    {
        Guid pendingId;
        await using (var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false))
        {
            // The candidate is read untracked; the conditional update below re-checks status and
            // due time before anything changes.
            pendingId = await db.Tasks
                .AsNoTracking()
                .Where(t => t.TaskType == "dns_record.change_set.execute" &&
                            t.Status == AlreLioTaskStatus.Pending)
                .WhereDueForExecution(DateTime.UtcNow)
                .OrderBy(t => t.CreatedAt)
                .Select(t => t.Id)
                .FirstOrDefaultAsync(ct)
                .ConfigureAwait(false);
            // FirstOrDefaultAsync over a Guid yields Guid.Empty when no task is due.
            if (pendingId == Guid.Empty)
            {
                return false;
            }

            var startedAt = DateTime.UtcNow;
            // This single conditional UPDATE acts as the claim: only one worker can move the row
            // from Pending to Running, and a result of 0 rows means another worker got there first
            // or the task is no longer due.
            var claimed = await db.Tasks
                .Where(t => t.Id == pendingId && t.Status == AlreLioTaskStatus.Pending)
                .Where(t => t.ExecuteAfterUtc == null || t.ExecuteAfterUtc <= startedAt)
                .ExecuteUpdateAsync(
                    s => s
                        .SetProperty(t => t.Status, AlreLioTaskStatus.Running)
                        .SetProperty(t => t.StartedAt, startedAt)
                        .SetProperty(t => t.ErrorMessage, (string?)null),
                    ct)
                .ConfigureAwait(false);
            if (claimed == 0)
            {
                return false;
            }
        }

        // Execution opens its own context after the claiming one has been disposed.
        await ExecuteTaskAsync(pendingId, ct).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Runs a claimed execute task: replays each change from the recorded completed count, then the
    /// sync-apply step if one was planned, saving the payload's progress before and after every
    /// step. Any failure marks the task Failed with a sanitized message and the steps completed so
    /// far.
    /// </summary>
    private async Task ExecuteTaskAsync(Guid taskId, CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var job = await db.Tasks.FirstOrDefaultAsync(t => t.Id == taskId, ct).ConfigureAwait(false);
        if (job is null)
        {
            return;
        }

        DNSRecordExecutionPayload payload;
        try
        {
            payload = JsonSerializer.Deserialize(job.PayloadJson, DNSJsonContext.Default.DNSRecordExecutionPayload)
                ?? throw new InvalidOperationException("Execution payload is missing.");
        }
        catch (Exception ex)
        {
            // An unreadable payload fails the task at once, since there is nothing to replay.
            job.Status = AlreLioTaskStatus.Failed;
            job.CompletedAt = DateTime.UtcNow;
            job.ErrorMessage = ManagementApiErrors.SanitizeTaskError(ex.Message);
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            return;
        }

        // Starting from the stored completed count means changes already recorded as done are not
        // applied again.
        var completed = payload.Progress.CompletedChanges;

        try
        {
            for (var index = completed; index < payload.Changes.Count; index++)
            {
                var change = payload.Changes[index];
                payload = payload with
                {
                    Progress = new DNSRecordExecutionProgress(
                        payload.Progress.TotalChanges,
                        completed,
                        DNSRecordDraftActionJsonConverter.ToJsonValue(change.Action),
                        change.RecordId,
                        DateTime.UtcNow)
                };
                // Saved before applying, so if the change throws, the stored progress names the
                // change that was in flight.
                job.PayloadJson = JsonSerializer.Serialize(payload, DNSJsonContext.Default.DNSRecordExecutionPayload);
                await db.SaveChangesAsync(ct).ConfigureAwait(false);

                await ApplyChangeAsync(payload.DNSName, change, ct).ConfigureAwait(false);
                completed++;

                payload = payload with
                {
                    Progress = new DNSRecordExecutionProgress(
                        payload.Progress.TotalChanges,
                        completed,
                        DNSRecordDraftActionJsonConverter.ToJsonValue(change.Action),
                        change.RecordId,
                        DateTime.UtcNow)
                };
                job.PayloadJson = JsonSerializer.Serialize(payload, DNSJsonContext.Default.DNSRecordExecutionPayload);
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }

            // The sync step runs after all draft changes, so the drift report it computes sees the
            // catalogue already updated.
            if (payload.PlannedSyncActions > 0)
            {
                payload = payload with
                {
                    Progress = new DNSRecordExecutionProgress(
                        payload.Progress.TotalChanges,
                        completed,
                        "SyncApply",
                        null,
                        DateTime.UtcNow)
                };
                job.PayloadJson = JsonSerializer.Serialize(payload, DNSJsonContext.Default.DNSRecordExecutionPayload);
                await db.SaveChangesAsync(ct).ConfigureAwait(false);

                var syncApplyId = await ExecuteKeepDbSyncApplyAsync(
                        payload.DNSName,
                        payload.RequestedBy,
                        job.CorrelationId,
                        payload.Changes,
                        ct)
                    .ConfigureAwait(false);
                // The sync step counts once even when it finds no decisions and returns no ticket
                // id.
                completed++;

                payload = payload with
                {
                    SyncApplyId = syncApplyId,
                    Progress = new DNSRecordExecutionProgress(
                        payload.Progress.TotalChanges,
                        completed,
                        "SyncApply",
                        null,
                        DateTime.UtcNow)
                };
                job.PayloadJson = JsonSerializer.Serialize(payload, DNSJsonContext.Default.DNSRecordExecutionPayload);
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }

            // Final progress reports every step done and clears any earlier failure text.
            payload = payload with
            {
                Progress = payload.Progress with
                {
                    CompletedChanges = payload.Progress.TotalChanges,
                    UpdatedAtUtc = DateTime.UtcNow
                },
                FailureDetails = null
            };

            job.PayloadJson = JsonSerializer.Serialize(payload, DNSJsonContext.Default.DNSRecordExecutionPayload);
            job.Status = AlreLioTaskStatus.Completed;
            job.CompletedAt = DateTime.UtcNow;
            job.ErrorMessage = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            payload = payload with
            {
                Progress = payload.Progress with
                {
                    CompletedChanges = completed,
                    UpdatedAtUtc = DateTime.UtcNow
                },
                FailureDetails = ManagementApiErrors.SanitizeTaskError(ex.Message)
            };
            job.PayloadJson = JsonSerializer.Serialize(payload, DNSJsonContext.Default.DNSRecordExecutionPayload);

            job.Status = AlreLioTaskStatus.Failed;
            job.CompletedAt = DateTime.UtcNow;
            job.ErrorMessage = ManagementApiErrors.SanitizeTaskError(ex.Message);
            // Saved with CancellationToken.None so a cancelled run still records its Failed state.
            await db.SaveChangesAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogWarning(ex, "DNS change-set task {TaskId} failed.", taskId);
        }
    }

    /// <summary>
    /// Computes a fresh drift report, turns its ops plus the payload's external deletes into KeepDb
    /// decisions, and runs them as one apply ticket; returns the ticket id, or null when there is
    /// no decision to apply. Throws when the zone is unknown.
    /// </summary>
    private async Task<Guid?> ExecuteKeepDbSyncApplyAsync(
        string DNSName,
        string requestedBy,
        string? correlationId,
        IReadOnlyList<DNSRecordDraftItem> payloadChanges,
        CancellationToken ct)
    {
        var report = await _reconciliation.ComputeReportAsync(DNSName, ct).ConfigureAwait(false);
        if (report is null)
        {
            throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");
        }

        var deleteIntentKeys = BuildDeleteIntentKeys(DNSName, payloadChanges);
        var decisions = BuildKeepDbDecisions(report, deleteIntentKeys, payloadChanges, DNSName);
        if (decisions.Count == 0)
        {
            return null;
        }

        var request = new DNSSyncApplyRequest(
            report.SnapshotId,
            null,
            decisions,
            null);

        // The apply runs under a principal built from the requesting user's name.
        var principal = new ManagementPrincipal(requestedBy, string.Empty, true);
        var inserted = await _syncWorkflow.InsertAcceptedTicketAsync(DNSName, principal, request, correlationId, ct).ConfigureAwait(false);

        try
        {
            await _syncWorkflow.RunCommittedPhaseAsync(inserted.ApplyId, DNSName, request, ct).ConfigureAwait(false);
            return inserted.ApplyId;
        }
        catch (Exception ex)
        {
            // A ticket that fails while running is marked failed with a non-cancellable token,
            // then the error is rethrown so the execute task fails as well.
            await _syncWorkflow.MarkTicketFailedAsync(inserted.ApplyId, ex, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Produces one KeepDb decision per distinct op id: first each proposed op in the report,
    /// except provider-only deletes the draft did not ask for, then a DeleteOnProvider op for each
    /// staged delete of an external row whose provider appears in the report.
    /// </summary>
    private static List<DNSSyncApplyDecisionRequest> BuildKeepDbDecisions(
        ZoneDriftReportResponse report,
        ISet<string> deleteIntentKeys,
        IReadOnlyList<DNSRecordDraftItem> payloadChanges,
        string DNSName)
    {
        var decisions = new List<DNSSyncApplyDecisionRequest>();
        var emittedOpIds = new HashSet<Guid>();
        // Staged deletes of external rows are only turned into decisions for providers that appear
        // in the report.
        var knownProviderIds = report.Providers
            .Select(p => p.ProviderId)
            .ToHashSet();

        foreach (var provider in report.Providers)
        {
            foreach (var rrset in provider.Rrsets)
            {
                foreach (var op in rrset.ProposedValueOps)
                {
                    if (ShouldSkipProviderOnlyDelete(rrset, op, deleteIntentKeys))
                    {
                        continue;
                    }

                    // Op ids already emitted are skipped, so an op repeated in the report yields
                    // one decision.
                    if (!emittedOpIds.Add(op.OpId))
                    {
                        continue;
                    }

                    decisions.Add(new DNSSyncApplyDecisionRequest(
                        provider.ProviderId,
                        DNSSyncDecisionChoice.KeepDb,
                        new DNSSyncApplyValueOpPayload(
                            op.OpId,
                            op.RrsetNameKey,
                            op.RrsetType,
                            op.Kind,
                            op.Content,
                            op.TtlSeconds,
                            op.RequiresDestructiveConfirmation,
                            op.ProviderObservedTtlSeconds)));
                }
            }
        }

        foreach (var change in payloadChanges)
        {
            if (change.Action != DNSRecordDraftAction.Delete || change.Before is null)
            {
                continue;
            }

            // Only external rows carrying a provider id known to the report get a delete decision;
            // Local deletes reach providers through the report's own ops.
            if (change.Before.Origin != DNSRecordOrigin.External ||
                change.Before.IdDNSProvider is not { } externalProviderId ||
                !knownProviderIds.Contains(externalProviderId))
            {
                continue;
            }

            var normalizedType = DNSZoneRecordClassifier.NormalizeType(change.Before.RecordType);
            var rrsetNameKey = DNSZoneRecordClassifier.NormalizeRrsetName(change.Before.Name, DNSName);
            var deleteKey = BuildDeleteIntentKey(
                rrsetNameKey,
                normalizedType,
                change.Before.Content,
                change.Before.Priority);
            if (!deleteIntentKeys.Contains(deleteKey))
            {
                continue;
            }

            // The op id is computed from provider, owner key, type, kind and content; if it
            // matches an id already emitted from the report, no second decision is added.
            var opId = DNSSyncValueOpIds.Compute(
                externalProviderId,
                rrsetNameKey,
                normalizedType,
                "DeleteOnProvider",
                change.Before.Content);
            if (!emittedOpIds.Add(opId))
            {
                continue;
            }

            // These deletes are flagged as needing destructive confirmation and have no observed
            // TTL.
            decisions.Add(new DNSSyncApplyDecisionRequest(
                externalProviderId,
                DNSSyncDecisionChoice.KeepDb,
                new DNSSyncApplyValueOpPayload(
                    opId,
                    rrsetNameKey,
                    normalizedType,
                    "DeleteOnProvider",
                    change.Before.Content,
                    change.Before.TtlSeconds,
                    true,
                    null)));
        }

        return decisions;
    }

    /// <summary>
    /// Maps one expanded draft item to a single mutation-service call; Create and Update need an
    /// after-snapshot, while Delete and Import need only the record id.
    /// </summary>
    private async Task ApplyChangeAsync(string DNSName, DNSRecordDraftItem change, CancellationToken ct)
    {
        switch (change.Action)
        {
            case DNSRecordDraftAction.Create:
                var createSnapshot = change.After ?? throw new InvalidOperationException("Create change has no payload.");
                await _mutations.AddAsync(
                    DNSName,
                    new CreateDNSRecordRequest(
                        createSnapshot.Name,
                        createSnapshot.RecordType,
                        createSnapshot.Content,
                        createSnapshot.TtlSeconds,
                        createSnapshot.Priority),
                    change.RecordId,
                    ct).ConfigureAwait(false);
                break;

            case DNSRecordDraftAction.Update:
                var updateSnapshot = change.After ?? throw new InvalidOperationException("Update change has no payload.");
                await _mutations.UpdateAsync(
                    DNSName,
                    change.RecordId,
                    new UpdateDNSRecordRequest(
                        updateSnapshot.Name,
                        updateSnapshot.RecordType,
                        updateSnapshot.Content,
                        updateSnapshot.TtlSeconds,
                        updateSnapshot.Priority),
                    ct).ConfigureAwait(false);
                break;

            case DNSRecordDraftAction.Delete:
                await _mutations.DeleteAsync(DNSName, change.RecordId, ct).ConfigureAwait(false);
                break;

            case DNSRecordDraftAction.Import:
                await _mutations.PromoteExternalToUserManagedAsync(DNSName, change.RecordId, ct).ConfigureAwait(false);
                break;

            default:
                throw new InvalidOperationException($"Unsupported DNS draft action '{change.Action}'.");
        }
    }

    /// <summary>
    /// Orders draft items by last edit time and replaces each Update with a Delete of its
    /// before-state followed by a Create of its desired state, dropping updates whose normalized
    /// state did not change. E.g. an MX update from priority 10 to 20 becomes Delete of the 10
    /// value, then Create of the 20 value, both under the same record id.
    /// </summary>
    private static List<DNSRecordDraftItem> ExpandExecutionChanges(
        IReadOnlyList<DNSRecordDraftItem> draftItems)
    {
        var expanded = new List<DNSRecordDraftItem>(draftItems.Count + 4);
        foreach (var item in draftItems.OrderBy(x => x.UpdatedAtUtc))
        {
            switch (item.Action)
            {
                case DNSRecordDraftAction.Create:
                case DNSRecordDraftAction.Delete:
                case DNSRecordDraftAction.Import:
                    expanded.Add(item);
                    break;

                case DNSRecordDraftAction.Update:
                    var previous = item.Before ?? throw new InvalidOperationException("Update change has no previous state.");
                    var desired = item.After ?? throw new InvalidOperationException("Update change has no desired state.");

                    // A no-op edit, e.g. only the letter case of the owner changed, yields no
                    // steps at all.
                    if (SameSnapshotState(previous, desired))
                    {
                        break;
                    }

                    expanded.Add(new DNSRecordDraftItem(
                        previous.RecordId,
                        DNSRecordDraftAction.Delete,
                        previous,
                        null,
                        item.UpdatedAtUtc));
                    expanded.Add(new DNSRecordDraftItem(
                        item.RecordId,
                        DNSRecordDraftAction.Create,
                        null,
                        desired,
                        item.UpdatedAtUtc));
                    break;

                default:
                    throw new InvalidOperationException($"Unsupported DNS draft action '{item.Action}'.");
            }
        }

        return expanded;
    }

    /// <summary>
    /// Expands a draft into virtual catalogue rows so sync-apply planning sees the desired state.
    /// </summary>
    private static List<DNSRecordEntity> BuildVirtualRowsForSyncPlan(
        IReadOnlyList<DNSRecordEntity> baseRows,
        IReadOnlyList<DNSRecordDraftItem> draftItems,
        Guid domainId) =>
        DNSRecordDraftProjection.ApplyDraftItems(baseRows, draftItems, domainId);

    /// <summary>
    /// Turns the report's proposed ops into plan rows per provider and RRset: AddOnProvider becomes
    /// Add, DeleteOnProvider becomes Delete unless it is an unrequested provider-only delete, and
    /// UpdateTtlOnProvider becomes a Delete at the observed TTL plus an Add at the desired TTL.
    /// Database values of the RRset that no op mentions are listed as NoChange.
    /// </summary>
    private static List<DNSRecordCommitPlanItem> BuildCommitPlanItems(
        ZoneDriftReportResponse report,
        ISet<string> deleteIntentKeys)
    {
        var items = new List<DNSRecordCommitPlanItem>();
        foreach (var provider in report.Providers.OrderBy(x => x.ProviderId))
        {
            // Only RRsets with at least one proposed op appear, ordered by normalized owner and
            // type.
            foreach (var rrset in provider.Rrsets.Where(x => x.ProposedValueOps.Count > 0).OrderBy(x => NormalizeOwner(x.RrsetName)).ThenBy(x => NormalizeType(x.RrsetType)))
            {
                var normalizedType = NormalizeType(rrset.RrsetType);
                var desiredKeys = new HashSet<string>(StringComparer.Ordinal);
                foreach (var op in rrset.ProposedValueOps.OrderBy(CommitPlanOpSortKey))
                {
                    // Every op's value is recorded whatever its kind, so a database value touched
                    // by any op is not listed again as NoChange.
                    desiredKeys.Add(BuildValueIdentityKey(normalizedType, op.Content, null));
                    switch (op.Kind)
                    {
                        case "AddOnProvider":
                            items.Add(new DNSRecordCommitPlanItem(
                                provider.ProviderId,
                                DNSRecordCommitPlanAction.Add,
                                ResolveDbRecordId(rrset.DatabaseValues, op.Content, normalizedType),
                                rrset.RrsetName,
                                rrset.RrsetType,
                                op.Content,
                                op.TtlSeconds,
                                DNSRecordOrigin.Local,
                                NormalizePriority(normalizedType, op.Content, null)));
                            break;

                        case "DeleteOnProvider":
                            if (ShouldSkipProviderOnlyDelete(rrset, op, deleteIntentKeys))
                            {
                                break;
                            }

                            items.Add(new DNSRecordCommitPlanItem(
                                provider.ProviderId,
                                DNSRecordCommitPlanAction.Delete,
                                null,
                                rrset.RrsetName,
                                rrset.RrsetType,
                                op.Content,
                                op.ProviderObservedTtlSeconds ?? op.TtlSeconds,
                                DNSRecordOrigin.External,
                                NormalizePriority(normalizedType, op.Content, null)));
                            break;

                        case "UpdateTtlOnProvider":
                            items.Add(new DNSRecordCommitPlanItem(
                                provider.ProviderId,
                                DNSRecordCommitPlanAction.Delete,
                                null,
                                rrset.RrsetName,
                                rrset.RrsetType,
                                op.Content,
                                op.ProviderObservedTtlSeconds,
                                DNSRecordOrigin.External,
                                NormalizePriority(normalizedType, op.Content, null)));
                            items.Add(new DNSRecordCommitPlanItem(
                                provider.ProviderId,
                                DNSRecordCommitPlanAction.Add,
                                ResolveDbRecordId(rrset.DatabaseValues, op.Content, normalizedType),
                                rrset.RrsetName,
                                rrset.RrsetType,
                                op.Content,
                                op.TtlSeconds,
                                DNSRecordOrigin.Local,
                                NormalizePriority(normalizedType, op.Content, null)));
                            break;
                    }
                }

                foreach (var dbValue in rrset.DatabaseValues.OrderBy(x => NormalizeContent(x.Content, normalizedType)))
                {
                    var key = BuildValueIdentityKey(normalizedType, dbValue.Content, null);
                    if (desiredKeys.Contains(key))
                    {
                        continue;
                    }

                    items.Add(new DNSRecordCommitPlanItem(
                        provider.ProviderId,
                        DNSRecordCommitPlanAction.NoChange,
                        dbValue.RecordId,
                        rrset.RrsetName,
                        rrset.RrsetType,
                        dbValue.Content,
                        dbValue.TtlSeconds,
                        DNSRecordOrigin.Local,
                        NormalizePriority(normalizedType, dbValue.Content, null)));
                }
            }
        }

        return items
            .OrderBy(CommitPlanSortKey)
            .ToList();
    }

    /// <summary>
    /// Derives commit-plan items directly from draft payload items as a last-resort fallback
    /// when <see cref="BuildCommitPlanItems"/> produced nothing.
    /// </summary>
    private static List<DNSRecordCommitPlanItem> BuildDraftOnlyCommitPlanItems(
        IReadOnlyList<DNSRecordEntity> baseRows,
        IReadOnlyList<DNSRecordDraftItem> draftItems)
    {
        // Expand Update actions into Delete+Create pairs so BOTH the old and the new value
        // are explicitly represented in the commit plan (not just the new value).
        var expanded = ExpandExecutionChanges(draftItems);

        var items = new List<DNSRecordCommitPlanItem>(expanded.Count);
        // Track which RRset keys have a staged mutation so we can decide whether a base-DB row
        // carries an active or only a pending-delete intent.
        var stagedRrsetKeys = new HashSet<string>(StringComparer.Ordinal);
        // Keep explicit mapping from staged delete intents to the base rows they remove.
        var stagedDeleteRecordIdsByRrset = new Dictionary<string, HashSet<Guid>>(StringComparer.Ordinal);

        foreach (var item in expanded)
        {
            switch (item.Action)
            {
                case DNSRecordDraftAction.Create:
                {
                    var after = item.After ?? throw new InvalidOperationException("Create change has no desired state.");
                    stagedRrsetKeys.Add(BuildRrsetKeyFromSnapshot(after));
                    // Provider id is Guid.Empty because draft-only rows are not tied to any
                    // provider.
                    items.Add(new DNSRecordCommitPlanItem(
                        Guid.Empty,
                        DNSRecordCommitPlanAction.Add,
                        after.RecordId,
                        after.Name,
                        after.RecordType,
                        after.Content,
                        after.TtlSeconds,
                        after.Origin,
                        after.Priority));
                    break;
                }

                case DNSRecordDraftAction.Delete:
                {
                    var before = item.Before ?? throw new InvalidOperationException("Delete change has no previous state.");
                    var rrsetKey = BuildRrsetKeyFromSnapshot(before);
                    stagedRrsetKeys.Add(rrsetKey);
                    items.Add(new DNSRecordCommitPlanItem(
                        Guid.Empty,
                        DNSRecordCommitPlanAction.Delete,
                        before.RecordId,
                        before.Name,
                        before.RecordType,
                        before.Content,
                        before.TtlSeconds,
                        before.Origin,
                        before.Priority));

                    // Only Local deletes are tracked here, because only Local stored rows are
                    // listed as NoChange below.
                    if (before.Origin == DNSRecordOrigin.Local)
                    {
                        if (!stagedDeleteRecordIdsByRrset.TryGetValue(rrsetKey, out var ids))
                        {
                            ids = [];
                            stagedDeleteRecordIdsByRrset[rrsetKey] = ids;
                        }

                        ids.Add(before.RecordId);
                    }

                    break;
                }

                case DNSRecordDraftAction.Import:
                {
                    var after = item.After ?? throw new InvalidOperationException("Import change has no desired state.");
                    stagedRrsetKeys.Add(BuildRrsetKeyFromSnapshot(after));
                    items.Add(new DNSRecordCommitPlanItem(
                        Guid.Empty,
                        DNSRecordCommitPlanAction.Import,
                        after.RecordId,
                        after.Name,
                        after.RecordType,
                        after.Content,
                        after.TtlSeconds,
                        after.Origin,
                        after.Priority));
                    break;
                }

                default:
                    throw new InvalidOperationException($"Unsupported DNS draft action '{item.Action}'.");
            }
        }

        // Map unchanged base-DB rows in affected RRsets to NoChange only when
        // their ID is NOT in the staged delete set for that RRset.
        foreach (var row in baseRows.Where(r => r.Origin == DNSRecordOrigin.Local))
        {
            var rrsetKey = BuildRrsetKeyFromEntity(row);
            if (!stagedRrsetKeys.Contains(rrsetKey))
            {
                continue;
            }

            // E.g. with stored MX rows A and B on one owner and a staged delete of A, B is listed
            // as NoChange while A appears only as a Delete.
            if (stagedDeleteRecordIdsByRrset.TryGetValue(rrsetKey, out var stagedDeleteIds) &&
                stagedDeleteIds.Contains(row.Id))
            {
                continue;
            }

            items.Add(new DNSRecordCommitPlanItem(
                Guid.Empty,
                DNSRecordCommitPlanAction.NoChange,
                row.Id,
                row.Name,
                row.RecordType,
                row.Content,
                row.TtlSeconds,
                row.Origin,
                row.Priority));
        }

        return items
            .OrderBy(CommitPlanSortKey)
            .ToList();
    }

    /// <summary>
    /// Orders plan rows by provider, owner, type, then action rank so deletes come before adds
    /// within an RRset, then by value, priority and TTL.
    /// </summary>
    private static string CommitPlanSortKey(DNSRecordCommitPlanItem x)
    {
        var normalizedType = NormalizeType(x.RecordType);
        return string.Join(
            KeySeparator,
            x.ProviderId.ToString("D"),
            NormalizeOwner(x.Name),
            normalizedType,
            CommitPlanActionRank(x.Action).ToString("D2"),
            NormalizeContent(x.Content, normalizedType),
            NormalizePriority(normalizedType, x.Content, x.Priority)?.ToString() ?? string.Empty,
            x.TtlSeconds?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Unknown actions rank 9, after NoChange.
    /// </summary>
    private static int CommitPlanActionRank(DNSRecordCommitPlanAction action) =>
        action switch
        {
            DNSRecordCommitPlanAction.Delete => 0,
            DNSRecordCommitPlanAction.Add => 1,
            DNSRecordCommitPlanAction.Import => 2,
            DNSRecordCommitPlanAction.NoChange => 3,
            _ => 9
        };

    /// <summary>
    /// Ops are ordered by kind name first, so within an RRset AddOnProvider comes before
    /// DeleteOnProvider and UpdateTtlOnProvider.
    /// </summary>
    private static string CommitPlanOpSortKey(DNSSyncValueOpDto op)
    {
        return string.Join(
            KeySeparator,
            op.Kind,
            NormalizeContent(op.Content, NormalizeType(op.RrsetType)),
            NormalizePriority(NormalizeType(op.RrsetType), op.Content, null)?.ToString() ?? string.Empty,
            op.TtlSeconds?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Priority is passed as null, so for MX the priority is taken from the content by the codec on
    /// both sides of the comparison.
    /// </summary>
    private static Guid? ResolveDbRecordId(
        IReadOnlyList<CatalogueValueSnapshotDto> dbValues,
        string opContent,
        string normalizedType)
    {
        var key = BuildValueIdentityKey(normalizedType, opContent, null);
        return dbValues.FirstOrDefault(x => BuildValueIdentityKey(normalizedType, x.Content, null) == key)?.RecordId;
    }

    /// <summary>
    /// Counts ops that would become decisions, applying the same skip rule as the plan and the sync
    /// apply.
    /// </summary>
    private static int CountProposedOps(ZoneDriftReportResponse report, ISet<string> deleteIntentKeys) =>
        report.Providers.Sum(p => p.Rrsets.Sum(r => r.ProposedValueOps.Count(op => !ShouldSkipProviderOnlyDelete(r, op, deleteIntentKeys))));

    /// <summary>
    /// Skips a DeleteOnProvider op only when its RRset has no database values and the draft holds
    /// no delete intent for that value, so values that exist only on a provider are left alone
    /// unless the user staged their deletion; every other op is kept.
    /// </summary>
    private static bool ShouldSkipProviderOnlyDelete(
        RrsetDriftDto rrset,
        DNSSyncValueOpDto op,
        ISet<string> deleteIntentKeys)
    {
        if (op.Kind != "DeleteOnProvider")
        {
            return false;
        }

        if (rrset.DatabaseValues.Count > 0)
        {
            return false;
        }

        var normalizedType = DNSZoneRecordClassifier.NormalizeType(rrset.RrsetType);
        // Priority is null here, so an MX op's priority comes from its content.
        var deleteKey = BuildDeleteIntentKey(rrset.RrsetNameKey, normalizedType, op.Content, null);
        return !deleteIntentKeys.Contains(deleteKey);
    }

    /// <summary>
    /// Built from expanded changes, so the old value of every Update counts as a delete intent
    /// alongside explicit deletes.
    /// </summary>
    private static HashSet<string> BuildDeleteIntentKeys(
        string DNSName,
        IReadOnlyList<DNSRecordDraftItem> draftItems)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var change in ExpandExecutionChanges(draftItems))
        {
            if (change.Action != DNSRecordDraftAction.Delete || change.Before is null)
            {
                continue;
            }

            var normalizedType = DNSZoneRecordClassifier.NormalizeType(change.Before.RecordType);
            var rrsetNameKey = DNSZoneRecordClassifier.NormalizeRrsetName(change.Before.Name, DNSName);
            keys.Add(BuildDeleteIntentKey(rrsetNameKey, normalizedType, change.Before.Content, change.Before.Priority));
        }

        return keys;
    }

    /// <summary>
    /// Key is owner key, type and the value identity; e.g. an MX delete on one owner differs from
    /// the same exchange with another priority.
    /// </summary>
    private static string BuildDeleteIntentKey(string rrsetNameKey, string normalizedType, string content, int? priority) =>
        string.Join(
            KeySeparator,
            rrsetNameKey,
            normalizedType,
            BuildValueIdentityKey(normalizedType, content, priority));

    private static DNSRecordEntity CloneRecord(DNSRecordEntity src)
    {
        return new DNSRecordEntity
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

    /// <summary>
    /// Owner and type only; the snapshot version below builds the same string, so entity and
    /// snapshot keys can share one set.
    /// </summary>
    private static string BuildRrsetKeyFromEntity(DNSRecordEntity row) =>
        string.Join(
            KeySeparator,
            NormalizeOwner(row.Name),
            NormalizeType(row.RecordType));

    /// <summary>
    /// Builds an untracked entity for the classifier from the response's id, owner, type, content,
    /// priority, TTL and origin; provider and timestamps stay unset.
    /// </summary>
    private static DNSRecordEntity ToEntityForSyncClassification(DNSRecordResponse row, Guid domainId) =>
        new()
        {
            Id = row.Id,
            IdDNSDomain = domainId,
            Name = row.Name,
            RecordType = row.RecordType,
            Content = row.Content,
            Priority = row.Priority,
            TtlSeconds = row.TtlSeconds,
            Origin = row.Origin
        };

    private static string BuildRrsetKeyFromSnapshot(DNSRecordDraftSnapshot row) =>
        string.Join(
            KeySeparator,
            NormalizeOwner(row.Name),
            NormalizeType(row.RecordType));

    /// <summary>
    /// Compares owner, type, content and priority after normalization and TTL exactly; e.g. TTL 300
    /// against null counts as different here, unlike TtlAligned.
    /// </summary>
    private static bool SameSnapshotState(DNSRecordDraftSnapshot a, DNSRecordDraftSnapshot b)
    {
        var aType = NormalizeType(a.RecordType);
        var bType = NormalizeType(b.RecordType);
        if (NormalizeOwner(a.Name) != NormalizeOwner(b.Name) ||
            aType != bType)
        {
            return false;
        }

        if (NormalizeContent(a.Content, aType) != NormalizeContent(b.Content, bType) ||
            NormalizePriority(aType, a.Content, a.Priority) != NormalizePriority(bType, b.Content, b.Priority))
        {
            return false;
        }

        return a.TtlSeconds == b.TtlSeconds;
    }

    /// <summary>
    /// Starts from every stored row keyed by id, overlays draft items in edit order, then compacts
    /// duplicate observations, applies mismatch states and sorts. Creates and updates show their
    /// after-state and deletes their before-state with the matching pending kind; Import items
    /// leave the stored row as it is.
    /// </summary>
    private static IEnumerable<DNSRecordResponse> BuildEffectiveRows(
        IReadOnlyList<DNSRecordEntity> baseRows,
        DNSRecordDraftPayload? draft)
    {
        var effective = baseRows
            .ToDictionary(
                r => r.Id,
                r => ToResponse(r, DNSRecordPendingPushKind.None, DefaultSyncState(r.Origin)));

        if (draft is not null)
        {
            foreach (var item in draft.Items.OrderBy(i => i.UpdatedAtUtc))
            {
                switch (item.Action)
                {
                    case DNSRecordDraftAction.Create:
                        if (item.After is not null)
                        {
                            effective[item.RecordId] = ToResponse(item.After, DNSRecordPendingPushKind.Create);
                        }

                        break;

                    case DNSRecordDraftAction.Update:
                        if (item.After is not null)
                        {
                            effective[item.RecordId] = ToResponse(item.After, DNSRecordPendingPushKind.Update);
                        }

                        break;

                    case DNSRecordDraftAction.Delete:
                        if (item.Before is not null)
                        {
                            effective[item.RecordId] = ToResponse(item.Before, DNSRecordPendingPushKind.Delete);
                        }

                        break;
                }
            }
        }

        var suppressedObservedKeys = BuildSuppressedObservedKeysFromDraft(draft);

        // Mismatch detection is given the full uncompacted list, so external rows dropped by
        // compaction still count as observations.
        return ApplyMismatchState(
                CompactByLogicalRecord(effective.Values.ToList(), suppressedObservedKeys),
                effective.Values.ToList())
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.RecordType, StringComparer.OrdinalIgnoreCase)
            .ThenBy(r => r.Priority)
            .ThenBy(r => r.Content, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Compacts a pre-built list of effective-row responses by logical-record identity
    /// (name + recordType + content + priority). External rows are kept once per logical record;
    /// External rows whose key appears in <paramref name="suppressedObservedKeys"/> (the
    /// pre-update value of a pending Update) are dropped. Every Local row is kept.
    /// </summary>
    private static IReadOnlyList<DNSRecordResponse> CompactByLogicalRecord(
        IEnumerable<DNSRecordResponse> rows,
        ISet<string> suppressedObservedKeys)
    {
        var materialized = rows.ToList();
        var grouped = new Dictionary<string, DNSRecordResponse>(StringComparer.Ordinal);

        foreach (var row in materialized.Where(r => r.Origin == DNSRecordOrigin.External))
        {
            var key = BuildLogicalRecordKey(row);
            if (suppressedObservedKeys.Contains(key))
            {
                // This observed row would re-appear after a pending Update even though publish aligns provider values.
                continue;
            }

            if (grouped.ContainsKey(key))
            {
                continue;
            }

            grouped[key] = row;
        }

        foreach (var row in materialized.Where(r => r.Origin == DNSRecordOrigin.Local))
        {
            // Local rows are keyed by their id, which cannot equal any of the separator-joined
            // value keys used for external rows, so every Local row survives.
            grouped[row.Id.ToString("D")] = row;
        }

        // Suppress observed-only rows whose value matches a Local row.
        return grouped.Values
            .Where(r => r.Origin == DNSRecordOrigin.Local ||
                        !materialized.Any(u =>
                            u.Origin == DNSRecordOrigin.Local &&
                            SameRecordValue(u, r)))
            .ToList();
    }

    /// <summary>
    /// Returns <c>true</c> when any non-deleted external catalogue row shares the same normalized
    /// RRset key (name + recordType) as the staged create intent. Used to preserve the External
    /// row as a Mismatch indicator when a newly staged record is deleted before it was ever pushed
    /// — the provider still has the live value so we must not silently remove the evidence row.
    /// </summary>
    private static bool HasExternalObservationOnRrset(
        IReadOnlyList<DNSRecordEntity> baseRows,
        DNSRecordDraftSnapshot desired,
        string DNSName)
    {
        var rrsetKey = DNSZoneRecordClassifier.NormalizeRrsetName(desired.Name, DNSName);
        var typeKey = DNSZoneRecordClassifier.NormalizeType(desired.RecordType);
        return baseRows.Any(r =>
            r.Origin == DNSRecordOrigin.External &&
            r.DeletedAt is null &&
            string.Equals(DNSZoneRecordClassifier.NormalizeRrsetName(r.Name, DNSName), rrsetKey, StringComparison.Ordinal) &&
            string.Equals(DNSZoneRecordClassifier.NormalizeType(r.RecordType), typeKey, StringComparison.Ordinal));
    }

    /// <summary>
    /// Marks Local rows without a pending push as <see cref="DNSRecordCatalogueSyncState.FullSync"/>
    /// when an External observation on the same RRset carries the same value, and as
    /// <see cref="DNSRecordCatalogueSyncState.Mismatch"/> when observations exist but none matches.
    /// All other rows are left untouched.
    /// </summary>
    private static IReadOnlyList<DNSRecordResponse> ApplyMismatchState(
        IReadOnlyList<DNSRecordResponse> compacted,
        IReadOnlyList<DNSRecordResponse> allRows)
    {
        // Observations are grouped by owner and type; e.g. two external A rows for one owner form
        // one group checked against each Local A row for that owner.
        var observedByRrset = allRows
            .Where(r => r.Origin == DNSRecordOrigin.External)
            .GroupBy(BuildRrsetKey)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);

        var result = new List<DNSRecordResponse>(compacted.Count);
        foreach (var row in compacted)
        {
            if (row.Origin != DNSRecordOrigin.Local || row.PendingPush != DNSRecordPendingPushKind.None)
            {
                result.Add(row);
                continue;
            }

            var rrsetKey = BuildRrsetKey(row);
            if (!observedByRrset.TryGetValue(rrsetKey, out var observed) || observed.Count == 0)
            {
                result.Add(row);
                continue;
            }

            // The value match tolerates a TTL missing on either side.
            var hasParityObservation = observed.Any(obs => SameRecordValue(row, obs));
            result.Add(hasParityObservation
                ? row with { CatalogueSyncState = DNSRecordCatalogueSyncState.FullSync }
                : row with { CatalogueSyncState = DNSRecordCatalogueSyncState.Mismatch });
        }

        return result;
    }

    /// <summary>
    /// Collects value keys of every Update's before-state; CompactByLogicalRecord drops external
    /// rows with these keys. Delete items are not collected, so observations of values staged for
    /// deletion stay visible.
    /// </summary>
    private static HashSet<string> BuildSuppressedObservedKeysFromDraft(DNSRecordDraftPayload? draft)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (draft is null || draft.Items.Count == 0)
        {
            return result;
        }

        foreach (var item in draft.Items)
        {
            if (item.Action != DNSRecordDraftAction.Update || item.Before is null)
            {
                continue;
            }

            // The pre-update value remains the external observation key while the pending update is active.
            result.Add(BuildLogicalRecordKey(item.Before));
        }

        return result;
    }

    /// <summary>
    /// Owner, type, content and priority; TTL is not part of it, so one value seen with different
    /// TTLs yields one key.
    /// </summary>
    private static string BuildLogicalRecordKey(DNSRecordResponse row)
    {
        var normalizedType = NormalizeType(row.RecordType);
        return string.Join(
            KeySeparator,
            NormalizeOwner(row.Name),
            normalizedType,
            NormalizeContent(row.Content, normalizedType),
            NormalizePriority(normalizedType, row.Content, row.Priority)?.ToString() ?? string.Empty);
    }

    private static string BuildRrsetKey(DNSRecordResponse row)
    {
        var normalizedType = NormalizeType(row.RecordType);
        return string.Join(KeySeparator, NormalizeOwner(row.Name), normalizedType);
    }

    /// <summary>
    /// Must build exactly the same string as the response overload, because keys from draft
    /// snapshots are looked up among keys from response rows.
    /// </summary>
    private static string BuildLogicalRecordKey(DNSRecordDraftSnapshot row)
    {
        var normalizedType = NormalizeType(row.RecordType);
        return string.Join(
            KeySeparator,
            NormalizeOwner(row.Name),
            normalizedType,
            NormalizeContent(row.Content, normalizedType),
            NormalizePriority(normalizedType, row.Content, row.Priority)?.ToString() ?? string.Empty);
    }

    private static int PendingRank(DNSRecordPendingPushKind pending) =>
        pending switch
        {
            DNSRecordPendingPushKind.Delete => 3,
            DNSRecordPendingPushKind.Update => 2,
            DNSRecordPendingPushKind.Create => 1,
            _ => 0
        };

    /// <summary>
    /// Matches the zone name case-insensitively in the query and returns an untracked entity, so
    /// changes to it are never saved.
    /// </summary>
    private static async Task<DNSDomainEntity?> FindDomainAsync(
        AlreLioDbContext db,
        string DNSName,
        CancellationToken ct)
    {
        return await db.DNSDomains
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the zone's undeleted records, local and external, with their source provider. If the
    /// query fails with PostgreSQL's undefined-column state, the priority column and its index are
    /// created and the query is retried once; a second failure propagates.
    /// </summary>
    private static async Task<List<DNSRecordEntity>> LoadBaseRowsAsync(
        AlreLioDbContext db,
        Guid domainId,
        CancellationToken ct)
    {
        try
        {
            return await db.DNSRecords
                .AsNoTracking()
                .Include(r => r.SourceProvider)
                .Where(r => r.IdDNSDomain == domainId && r.DeletedAt == null)
                .OrderBy(r => r.Name)
                .ThenBy(r => r.RecordType)
                .ThenBy(r => r.Priority)
                .ThenBy(r => r.Content)
                .ToListAsync(ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (HasSqlState(ex, "42703"))
        {
            await EnsurePrioritySchemaAsync(db, ct).ConfigureAwait(false);
            return await db.DNSRecords
                .AsNoTracking()
                .Include(r => r.SourceProvider)
                .Where(r => r.IdDNSDomain == domainId && r.DeletedAt == null)
                .OrderBy(r => r.Name)
                .ThenBy(r => r.RecordType)
                .ThenBy(r => r.Priority)
                .ThenBy(r => r.Content)
                .ToListAsync(ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Both statements use IF NOT EXISTS, so running them again changes nothing.
    /// </summary>
    private static async Task EnsurePrioritySchemaAsync(AlreLioDbContext db, CancellationToken ct)
    {
        await db.Database
            .ExecuteSqlRawAsync("ALTER TABLE dns_record ADD COLUMN IF NOT EXISTS priority integer", ct)
            .ConfigureAwait(false);
        await db.Database
            .ExecuteSqlRawAsync(
                "CREATE INDEX IF NOT EXISTS \"IX_dns_record_dns_domain_id_name_record_type_content_priority\" ON dns_record (dns_domain_id, name, record_type, content, priority)",
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Walks the exception and each inner exception, since the Npgsql error can arrive wrapped
    /// inside another exception.
    /// </summary>
    private static bool HasSqlState(Exception ex, string sqlState)
    {
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is Npgsql.PostgresException pgEx && pgEx.SqlState == sqlState)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Drafts are keyed by domain id in PreviousStateJson and returned tracked, so callers can edit
    /// or remove the row and save through the same context.
    /// </summary>
    private static async Task<AlreLioTaskEntity?> FindDraftTaskRowAsync(
        AlreLioDbContext db,
        Guid domainId,
        CancellationToken ct)
    {
        return await db.Tasks
            .FirstOrDefaultAsync(
                t => t.TaskType == "dns_record.change_set.draft" &&
                     t.Status == AlreLioTaskStatus.Draft &&
                     t.PreviousStateJson == domainId.ToString("D"),
                ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null both when no draft row exists and when its JSON is empty or cannot be parsed.
    /// </summary>
    private static async Task<DNSRecordDraftPayload?> LoadDraftAsync(
        AlreLioDbContext db,
        DNSDomainEntity domain,
        CancellationToken ct)
    {
        var row = await FindDraftTaskRowAsync(db, domain.Id, ct).ConfigureAwait(false);
        if (row is null)
        {
            return null;
        }

        return DeserializeDraft(row.PayloadJson);
    }

    /// <summary>
    /// A new draft exists only in memory until PersistDraftAsync writes it.
    /// </summary>
    private static async Task<DNSRecordDraftPayload> LoadOrCreateDraftAsync(
        AlreLioDbContext db,
        DNSDomainEntity domain,
        CancellationToken ct)
    {
        var existing = await LoadDraftAsync(db, domain, ct).ConfigureAwait(false);
        if (existing is not null)
        {
            return existing;
        }

        return new DNSRecordDraftPayload(domain.DNSName, [], DateTime.UtcNow);
    }

    /// <summary>
    /// Saves the draft with a fresh timestamp: an empty draft deletes the row, or does nothing when
    /// none exists; otherwise the row is created or overwritten. CreatedAt is reset on every save,
    /// so it holds the time of the last edit.
    /// </summary>
    private static async Task PersistDraftAsync(
        AlreLioDbContext db,
        DNSDomainEntity domain,
        DNSRecordDraftPayload draft,
        string requestedBy,
        CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        var normalized = draft with { UpdatedAtUtc = now };

        var existing = await FindDraftTaskRowAsync(db, domain.Id, ct).ConfigureAwait(false);

        if (normalized.Items.Count == 0)
        {
            if (existing is not null)
            {
                db.Tasks.Remove(existing);
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }

            return;
        }

        var payload = JsonSerializer.Serialize(normalized, DNSJsonContext.Default.DNSRecordDraftPayload);

        if (existing is null)
        {
            db.Tasks.Add(new AlreLioTaskEntity
            {
                Id = Guid.NewGuid(),
                TaskType = "dns_record.change_set.draft",
                Status = AlreLioTaskStatus.Draft,
                RequestedBy = requestedBy,
                PayloadJson = payload,
                PreviousStateJson = domain.Id.ToString("D"),
                CreatedAt = now,
                StartedAt = null,
                CompletedAt = null,
                ErrorMessage = null,
                CorrelationId = null
            });
        }
        else
        {
            existing.PayloadJson = payload;
            existing.RequestedBy = requestedBy;
            existing.CreatedAt = now;
            existing.ErrorMessage = null;
        }

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Malformed JSON gives null instead of throwing; read paths then behave as if no draft exists,
    /// while LaunchAsync turns it into an error.
    /// </summary>
    private static DNSRecordDraftPayload? DeserializeDraft(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize(json, DNSJsonContext.Default.DNSRecordDraftPayload);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Trims and validates name, type and content; non-MX types discard any priority. For MX,
    /// priority is required and non-negative, and content is stored in the codec's wire form
    /// combining priority and exchange; content that already carries a priority prefix must agree
    /// with the Priority field.
    /// </summary>
    private static (string Name, string RecordType, string Content, int? Priority) NormalizeMutationInput(
        string name,
        string type,
        string content,
        int? priority)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Name is required.");
        }

        if (string.IsNullOrWhiteSpace(type))
        {
            throw new ArgumentException("RecordType is required.");
        }

        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ArgumentException("Content is required.");
        }

        var normalizedName = name.Trim();
        var normalizedType = type.Trim();
        var normalizedContent = content.Trim();

        if (NormalizeType(normalizedType) != "MX")
        {
            return (normalizedName, normalizedType, normalizedContent, null);
        }

        if (priority is null)
        {
            // Prefixed content with no Priority field is rejected with a hint instead of being
            // accepted as the priority source.
            if (MxRecordPriorityCodec.TrySplitWireValue(normalizedContent, out _, out _))
            {
                throw new ArgumentException("For MX records, set priority in the Priority field and keep Content as exchange only.");
            }

            throw new ArgumentException("Priority is required for MX records.");
        }

        if (priority.Value < 0)
        {
            throw new ArgumentException("Priority must be a non-negative integer.");
        }

        string exchange;
        if (MxRecordPriorityCodec.TrySplitWireValue(normalizedContent, out var parsedPriority, out var parsedExchange))
        {
            if (parsedPriority != priority.Value)
            {
                throw new ArgumentException("MX content priority prefix does not match Priority field.");
            }

            exchange = parsedExchange;
        }
        else
        {
            exchange = MxRecordPriorityCodec.NormalizeExchange(normalizedContent);
        }

        // Content that normalizes to an empty exchange is rejected like missing content.
        if (exchange.Length == 0)
        {
            throw new ArgumentException("Content is required.");
        }

        var wireContent = MxRecordPriorityCodec.ComposeWireValue(priority.Value, exchange);
        return (normalizedName, normalizedType, wireContent, priority.Value);
    }

    /// <summary>
    /// Allows at most one SOA per zone, counting the catalogue and the draft. External rows, pending
    /// Deletes and the record being edited are not counted.
    /// </summary>
    private static void EnsureSoaCanBeStaged(
        string recordType,
        Guid? currentRecordId,
        IReadOnlyList<DNSRecordEntity> baseRows,
        IReadOnlyList<DNSRecordDraftItem> draftItems)
    {
        // Only SOA requests are checked; the type is trimmed and compared ignoring case.
        if (!string.Equals(recordType.Trim(), "SOA", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var existingSoaInDatabase = baseRows.Any(r =>
            r.Origin != DNSRecordOrigin.External &&
            string.Equals(r.RecordType, "SOA", StringComparison.OrdinalIgnoreCase) &&
            (currentRecordId is null || r.Id != currentRecordId.Value));

        if (existingSoaInDatabase)
        {
            throw new ArgumentException("A SOA record already exists for this domain.");
        }

        var pendingSoaInDraft = draftItems.Any(i =>
            i.Action != DNSRecordDraftAction.Delete &&
            (currentRecordId is null || i.RecordId != currentRecordId.Value) &&
            i.After is not null &&
            string.Equals(i.After.RecordType, "SOA", StringComparison.OrdinalIgnoreCase));

        if (pendingSoaInDraft)
        {
            throw new ArgumentException("A SOA record is already staged for this domain.");
        }
    }

    /// <summary>
    /// MX values go through the codec to split out priority; every other type is trimmed with a
    /// null priority, and null content becomes empty.
    /// </summary>
    private static (string Content, int? Priority) ToApiValue(string recordType, string content, int? priority)
    {
        if (!MxRecordPriorityCodec.IsMxType(recordType))
        {
            return ((content ?? string.Empty).Trim(), null);
        }

        return MxRecordPriorityCodec.ToApiValue(content, priority);
    }

    /// <summary>
    /// The source provider address is read from SourceProvider, which is only set when the row was
    /// loaded with it included, as LoadBaseRowsAsync does.
    /// </summary>
    private static DNSRecordDraftSnapshot ToSnapshot(DNSRecordEntity row) =>
        new(
            row.Id,
            row.Name,
            row.RecordType,
            row.Content,
            row.TtlSeconds,
            row.Origin,
            row.IdDNSProvider,
            row.SourceProvider?.ServerAddress,
            row.Priority);

    /// <summary>
    /// Content and priority are converted to the API form, so MX content here is not the stored
    /// wire form.
    /// </summary>
    private static DNSRecordResponse ToResponse(
        DNSRecordEntity row,
        DNSRecordPendingPushKind pending,
        DNSRecordCatalogueSyncState syncState)
    {
        var (apiContent, apiPriority) = ToApiValue(row.RecordType, row.Content, row.Priority);
        return new DNSRecordResponse(
            row.Id,
            row.Name,
            row.RecordType,
            apiContent,
            apiPriority,
            row.TtlSeconds,
            row.Origin,
            row.SourceProvider?.ServerAddress,
            pending,
            syncState,
            row.SourceProvider?.Name);
    }

    /// <summary>
    /// Responses built from draft snapshots always carry the Pending sync state and no provider
    /// name.
    /// </summary>
    private static DNSRecordResponse ToResponse(DNSRecordDraftSnapshot row, DNSRecordPendingPushKind pending)
    {
        var (apiContent, apiPriority) = ToApiValue(row.RecordType, row.Content, row.Priority);
        return new DNSRecordResponse(
            row.RecordId,
            row.Name,
            row.RecordType,
            apiContent,
            apiPriority,
            row.TtlSeconds,
            row.Origin,
            row.SourceProviderAddress,
            pending,
            DNSRecordCatalogueSyncState.Pending,
            null);
    }

    private static DNSRecordResponse ToResponse(DNSRecordEntity row) =>
        ToResponse(row, DNSRecordPendingPushKind.None, DefaultSyncState(row.Origin));

    /// <summary>
    /// External rows default to Observed and everything else to NotApplicable until a later step
    /// refines them.
    /// </summary>
    private static DNSRecordCatalogueSyncState DefaultSyncState(DNSRecordOrigin origin) =>
        origin == DNSRecordOrigin.External ? DNSRecordCatalogueSyncState.Observed : DNSRecordCatalogueSyncState.NotApplicable;

    /// <summary>
    /// Like the logical-record key but with TTL added, so the same value seen with two TTLs forms
    /// two observation groups.
    /// </summary>
    private static string BuildProviderObservationGroupKey(DNSRecordEntity row)
    {
        var normalizedType = NormalizeType(row.RecordType);
        return string.Join(
            KeySeparator,
            NormalizeOwner(row.Name),
            normalizedType,
            NormalizeContent(row.Content, normalizedType),
            NormalizePriority(normalizedType, row.Content, row.Priority)?.ToString() ?? string.Empty,
            row.TtlSeconds?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Compares normalized owner, type, content and priority, then accepts TTLs that are equal or
    /// missing on either side.
    /// </summary>
    private static bool SameRecordValue(DNSRecordResponse a, DNSRecordResponse b)
    {
        if (NormalizeOwner(a.Name) != NormalizeOwner(b.Name))
        {
            return false;
        }

        var aType = NormalizeType(a.RecordType);
        var bType = NormalizeType(b.RecordType);
        if (aType != bType)
        {
            return false;
        }

        if (NormalizeContent(a.Content, aType) != NormalizeContent(b.Content, bType))
        {
            return false;
        }

        if (NormalizePriority(aType, a.Content, a.Priority) != NormalizePriority(bType, b.Content, b.Priority))
        {
            return false;
        }

        return TtlAligned(a.TtlSeconds, b.TtlSeconds);
    }

    /// <summary>
    /// E.g. 300 and null are aligned, 300 and 300 are aligned, 300 and 600 are not.
    /// </summary>
    private static bool TtlAligned(int? a, int? b) => !a.HasValue || !b.HasValue || a.Value == b.Value;

    /// <summary>
    /// Trimmed and lowercased with the invariant culture, so " WWW " and "www" compare equal.
    /// </summary>
    private static string NormalizeOwner(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        return trimmed.ToLowerInvariant();
    }

    private static string NormalizeType(string? value) => (value ?? string.Empty).Trim().ToUpperInvariant();

    private static string NormalizeContent(string? content, string? normalizedType) =>
        DNSRdataNormalizer.NormalizeComparableContent(content, normalizedType);

    /// <summary>
    /// Identity of a value within one RRset: normalized content plus MX priority, without owner,
    /// type or TTL.
    /// </summary>
    private static string BuildValueIdentityKey(string? normalizedType, string? content, int? priority)
    {
        return string.Join(
            KeySeparator,
            NormalizeContent(content, normalizedType),
            NormalizePriority(normalizedType, content, priority)?.ToString() ?? string.Empty);
    }

    /// <summary>
    /// Priority only exists for MX; every other type yields null so it never affects comparisons.
    /// </summary>
    private static int? NormalizePriority(string? normalizedType, string? content, int? priority) =>
        normalizedType == "MX"
            ? MxRecordPriorityCodec.ResolvePriority(content, priority)
            : null;

}
