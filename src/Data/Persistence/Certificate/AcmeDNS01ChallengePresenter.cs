/*
 * Publishes and removes the TXT records that answer ACME DNS-01 challenges by driving a zone's DNS
 * change-set pipeline. PresentAsync checks that the zone exists and has providers, then either
 * finds the record already published or stages a TXT create, launches or reuses a change task, and
 * polls until the providers finish. After a fixed propagation delay it verifies the catalogue row
 * and remembers its id in a process-wide map. CleanupAsync takes that id, or searches the
 * catalogue by name and value, then stages a delete, launches it and waits the same way. Both
 * public methods run all queue processing inline through the change-set and apply-batch services.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using AlreLio.Api.Endpoints.Management;
using AlreLio.Data;
using AlreLio.Data.Persistence.Dns;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using AlreLio.Shared.Persistence.Requests;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Publishes ACME DNS-01 tokens through the DNS change-set and provider push pipeline.
/// </summary>
public sealed class AcmeDNS01ChallengePresenter : IAcmeDNS01ChallengePresenter
{
    /// <summary>
    /// Fixed wait after the push, before the ACME server is allowed to query DNS; it is not tied to
    /// any observed propagation.
    /// </summary>
    private static readonly TimeSpan DNSPropagationDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Budget for one WaitForLaunchAndRolloutAsync call. Each call starts its own deadline, so a
    /// present that launches twice can wait up to about ten minutes.
    /// </summary>
    private static readonly TimeSpan PushTimeout = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Pause between polling rounds; over the five-minute budget that is at most about 600 rounds,
    /// fewer because each round also runs queued work.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Static, so one map is shared by every instance in the process. Keys come from ChallengeKey
    /// and values are catalogue record ids. PresentAsync writes an entry and CleanupAsync removes
    /// it, so a cleanup after a present in the same process skips the catalogue search.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Guid> ActiveRecordIds =
        new(StringComparer.Ordinal);

    private readonly IDbContextFactory<AlreLioDbContext> dbFactory;
    private readonly IDNSRecordChangeSetService changeSets;
    private readonly IDNSZoneApplyBatchService applyBatch;
    private readonly ILogger<AcmeDNS01ChallengePresenter> logger;
    /// <summary>
    /// Tags every staged change and launch made here. FindInFlightAcmeExecuteTaskForRecordAsync
    /// also filters on it, so only tasks started by this presenter are reused.
    /// </summary>
    private const string RequestedBy = "acme-dns-01";
    /// <summary>
    /// TTL in seconds given to each TXT record this presenter creates.
    /// </summary>
    private const int ChallengeTtlSeconds = 120;
    /// <summary>
    /// Task type value that identifies change-set execution tasks in the Tasks table.
    /// </summary>
    private const string ExecuteTaskType = "dns_record.change_set.execute";

    public AcmeDNS01ChallengePresenter(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IDNSRecordChangeSetService changeSets,
        IDNSZoneApplyBatchService applyBatch,
        ILogger<AcmeDNS01ChallengePresenter> logger)
    {
        this.dbFactory = dbFactory;
        this.changeSets = changeSets;
        this.applyBatch = applyBatch;
        this.logger = logger;
    }

    /// <inheritdoc />
    public async Task PresentAsync(string parentDNSName, string challengeDomain, string validation, CancellationToken ct = default)
    {
        // All three arguments are checked before any lookup or staging, so a blank argument leaves
        // the zone untouched.
        if (string.IsNullOrWhiteSpace(parentDNSName))
        {
            throw new ArgumentException("parentDNSName is required.", nameof(parentDNSName));
        }

        if (string.IsNullOrWhiteSpace(challengeDomain))
        {
            throw new ArgumentException("challengeDomain is required.", nameof(challengeDomain));
        }

        if (string.IsNullOrWhiteSpace(validation))
        {
            throw new ArgumentException("validation is required.", nameof(validation));
        }

        // Throws if the zone is unknown or has no live provider links. This runs before anything
        // is staged, so a refused request leaves no draft behind.
        await EnsureProvidersAttachedAsync(parentDNSName, ct).ConfigureAwait(false);

        var recordName = BuildChallengeRecordName(challengeDomain, parentDNSName);
        // The trimmed token is the TXT content. The same trimmed form is used for matching and for
        // the map key, so " abc " and "abc" count as one challenge.
        var validationValue = validation.Trim();
        var key = ChallengeKey(parentDNSName, challengeDomain, validation);
        Guid stagedRecordId;

        // Published means a matching row exists with nothing pending and no Mismatch state. In
        // that case nothing is staged or pushed, and only the propagation wait and the alignment
        // check still run.
        if (await IsChallengeAlreadyPublishedAsync(parentDNSName, recordName, validationValue, ct).ConfigureAwait(false))
        {
            var effective = await changeSets.ListEffectiveAsync(parentDNSName, ct).ConfigureAwait(false);
            // Relies on the row found a moment earlier; First throws InvalidOperationException if
            // no row matches when the list is read again.
            stagedRecordId = effective
                .First(r => MatchesChallengeRecord(r, recordName, validationValue))
                .Id;
            logger.LogInformation(
                "ACME DNS-01 challenge for {ChallengeDomain} in {ParentDnsName} is already published; skipping DNS push.",
                challengeDomain,
                parentDNSName);
        }
        else
        {
            // If the draft already holds a create with this exact name, type and value, no second
            // one is staged. The id then comes from the map, the draft or the catalogue.
            if (!await DraftAlreadyStagesChallengeAsync(parentDNSName, recordName, validationValue, ct).ConfigureAwait(false))
            {
                var staged = await changeSets
                    .StageCreateAsync(
                        parentDNSName,
                        new CreateDNSRecordRequest(recordName, "TXT", validationValue, ChallengeTtlSeconds),
                        RequestedBy,
                        ct)
                    .ConfigureAwait(false);

                stagedRecordId = staged.Id;
                // Recorded before launching, so a concurrent present with the same key can get
                // this id from ResolveStagedChallengeRecordIdAsync.
                ActiveRecordIds[key] = stagedRecordId;
            }
            else
            {
                stagedRecordId = await ResolveStagedChallengeRecordIdAsync(
                    parentDNSName,
                    recordName,
                    validationValue,
                    key,
                    ct).ConfigureAwait(false);
            }

            // A pending or executing task from this presenter that already creates the same TXT
            // name is waited on instead of launching a second change task for the zone, since only
            // one may be open per zone. Only the record name and type are compared, not the value.
            var launchTaskId = await FindInFlightAcmeExecuteTaskForRecordAsync(
                    parentDNSName,
                    recordName,
                    ct)
                .ConfigureAwait(false);

            // Null when the zone row is missing or no open task from this presenter creates this
            // TXT name. A launch here sends the whole current draft of the zone.
            if (launchTaskId is null)
            {
                var launch = await changeSets.LaunchAsync(parentDNSName, RequestedBy, null, ct).ConfigureAwait(false);
                launchTaskId = launch.TaskId;
            }
            else
            {
                logger.LogInformation(
                    "Reusing in-flight DNS change task {TaskId} for ACME challenge {RecordName} in {ParentDNSName}.",
                    launchTaskId.Value,
                    recordName,
                    parentDNSName);
            }

            // Throws on task failure, on a provider apply that ends in a failed or partial state,
            // or on timeout. The presenter then stops before the propagation wait.
            await WaitForLaunchAndRolloutAsync(parentDNSName, launchTaskId.Value, ct).ConfigureAwait(false);

            // A value staged after the waited-on task was launched, such as the second TXT value of
            // an apex and wildcard order, is still in the draft and is launched now.
            if (await DraftAlreadyStagesChallengeAsync(parentDNSName, recordName, validationValue, ct).ConfigureAwait(false))
            {
                var launch = await changeSets.LaunchAsync(parentDNSName, RequestedBy, null, ct).ConfigureAwait(false);
                await WaitForLaunchAndRolloutAsync(parentDNSName, launch.TaskId, ct).ConfigureAwait(false);
            }
        }

        // Runs on both paths, including when the record was already published.
        await WaitForDNSPropagationAsync(ct).ConfigureAwait(false);

        // May return a different id than the one staged, when the staged id is gone and a row with
        // the same name, type and value is found. That id replaces the map entry.
        var presentedRecordId = await EnsureRecordAlignedAsync(parentDNSName, stagedRecordId, recordName, validationValue, ct)
            .ConfigureAwait(false);
        ActiveRecordIds[key] = presentedRecordId;

        logger.LogInformation(
            "ACME DNS-01 challenge presented for {ChallengeDomain} in zone {ParentDnsName} (record {RecordId}).",
            challengeDomain,
            parentDNSName,
            presentedRecordId);
    }

    /// <inheritdoc />
    public async Task CleanupAsync(string parentDNSName, string challengeDomain, string validation, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(parentDNSName))
        {
            throw new ArgumentException("parentDNSName is required.", nameof(parentDNSName));
        }

        if (string.IsNullOrWhiteSpace(challengeDomain))
        {
            throw new ArgumentException("challengeDomain is required.", nameof(challengeDomain));
        }

        // A null validation becomes an empty key part. PresentAsync never stores such a key,
        // because it rejects blank validation, so that case always falls through to the catalogue
        // search.
        var key = ChallengeKey(parentDNSName, challengeDomain, validation ?? string.Empty);
        if (!ActiveRecordIds.TryRemove(key, out var recordId))
        {
            // With a blank validation the search matches any TXT row at the challenge name,
            // whatever its content. Otherwise the trimmed value must match exactly.
            recordId = await FindChallengeRecordIdAsync(parentDNSName, challengeDomain, validation, ct)
                .ConfigureAwait(false);
            if (recordId == Guid.Empty)
            {
                logger.LogInformation(
                    "ACME DNS-01 cleanup skipped: no catalogue record for {ChallengeDomain} in {ParentDnsName}.",
                    challengeDomain,
                    parentDNSName);
                return;
            }
        }

        // Unlike presenting, cleanup never reuses an in-flight task and does not wait for
        // propagation. The delete is launched and waited on directly.
        await changeSets.StageDeleteAsync(parentDNSName, recordId, RequestedBy, ct).ConfigureAwait(false);
        var launch = await changeSets.LaunchAsync(parentDNSName, RequestedBy, null, ct).ConfigureAwait(false);
        await WaitForLaunchAndRolloutAsync(parentDNSName, launch.TaskId, ct).ConfigureAwait(false);

        logger.LogInformation(
            "ACME DNS-01 challenge cleaned up for {ChallengeDomain} in zone {ParentDnsName} (record {RecordId}).",
            challengeDomain,
            parentDNSName,
            recordId);
    }

    /// <summary>
    /// The delay ends early only through cancellation, which throws from Task.Delay.
    /// </summary>
    private async Task WaitForDNSPropagationAsync(CancellationToken ct)
    {
        logger.LogInformation(
            "Waiting {Seconds}s for public DNS propagation before ACME DNS-01 validation.",
            (int)DNSPropagationDelay.TotalSeconds);
        await Task.Delay(DNSPropagationDelay, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only when a name/type/content match exists, has no pending push and is not in
    /// Mismatch. Any other sync state counts as published.
    /// </summary>
    private async Task<bool> IsChallengeAlreadyPublishedAsync(
        string parentDNSName,
        string recordName,
        string validationValue,
        CancellationToken ct)
    {
        var effective = await changeSets.ListEffectiveAsync(parentDNSName, ct).ConfigureAwait(false);
        var match = effective.FirstOrDefault(r => MatchesChallengeRecord(r, recordName, validationValue));
        if (match is null)
        {
            return false;
        }

        if (match.PendingPush != DNSRecordPendingPushKind.None)
        {
            return false;
        }

        return match.CatalogueSyncState != DNSRecordCatalogueSyncState.Mismatch;
    }

    /// <summary>
    /// Tries three sources in order. First the in-process map, where an empty Guid counts as
    /// absent. Next the RecordId on the draft's matching create item, then the effective catalogue
    /// listing. It throws if none of them yields a non-empty id.
    /// </summary>
    private async Task<Guid> ResolveStagedChallengeRecordIdAsync(
        string parentDNSName,
        string recordName,
        string validationValue,
        string challengeKey,
        CancellationToken ct)
    {
        if (ActiveRecordIds.TryGetValue(challengeKey, out var activeId) && activeId != Guid.Empty)
        {
            return activeId;
        }

        var draft = await changeSets.GetDraftAsync(parentDNSName, ct).ConfigureAwait(false);
        var stagedItem = draft?.Items.FirstOrDefault(item =>
            item.Action == DNSRecordDraftAction.Create
            && item.After is { } after
            && MatchesChallengeSnapshot(after, recordName, validationValue));

        if (stagedItem?.RecordId is { } recordId && recordId != Guid.Empty)
        {
            return recordId;
        }

        var effective = await changeSets.ListEffectiveAsync(parentDNSName, ct).ConfigureAwait(false);
        var match = effective.FirstOrDefault(r => MatchesChallengeRecord(r, recordName, validationValue));
        if (match is not null && match.Id != Guid.Empty)
        {
            return match.Id;
        }

        throw new InvalidOperationException(
            "The ACME challenge record is staged but its catalogue row could not be resolved. Try again.");
    }

    /// <summary>
    /// Only Create items that carry an After snapshot count. Deletes or edits of the same record do
    /// not.
    /// </summary>
    private async Task<bool> DraftAlreadyStagesChallengeAsync(
        string parentDNSName,
        string recordName,
        string validationValue,
        CancellationToken ct)
    {
        var draft = await changeSets.GetDraftAsync(parentDNSName, ct).ConfigureAwait(false);
        if (draft is null || draft.Items.Count == 0)
        {
            return false;
        }

        return draft.Items.Any(item =>
            item.Action == DNSRecordDraftAction.Create
            && item.After is not null
            && MatchesChallengeSnapshot(item.After, recordName, validationValue));
    }

    /// <summary>
    /// Reads the database directly instead of going through the change-set service. The zone name
    /// is compared lower-cased inside the query, so "Example.com" and "example.com" find the same
    /// domain.
    /// </summary>
    private async Task<Guid?> FindInFlightAcmeExecuteTaskForRecordAsync(
        string parentDNSName,
        string recordName,
        CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await db.DNSDomains
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == parentDNSName.ToLower(), ct)
            .ConfigureAwait(false);

        if (domain is null)
        {
            return null;
        }

        // Tasks link to their zone through PreviousStateJson, which is compared with the domain id
        // in "D" form, the hyphenated 36-character GUID text.
        var domainId = domain.Id.ToString("D");
        // Only Pending or Running tasks from this presenter are considered. They are ordered
        // oldest first, so the earliest task that creates the record wins.
        var tasks = await db.Tasks.AsNoTracking()
            .Where(t =>
                t.TaskType == ExecuteTaskType
                && t.PreviousStateJson == domainId
                && t.RequestedBy == RequestedBy
                && (t.Status == AlreLioTaskStatus.Pending || t.Status == AlreLioTaskStatus.Running))
            .OrderBy(t => t.CreatedAt)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (var task in tasks)
        {
            if (ExecutionPayloadStagesRecordCreate(task.PayloadJson, recordName))
            {
                return task.Id;
            }
        }

        return null;
    }

    /// <summary>
    /// Blank or unreadable payload JSON, or a payload with no change list, yields false instead of
    /// an exception. A failed parse makes FindInFlight launch a new task.
    /// </summary>
    private static bool ExecutionPayloadStagesRecordCreate(string? payloadJson, string recordName)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return false;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(payloadJson, DNSJsonContext.Default.DNSRecordExecutionPayload);
            if (payload?.Changes is null)
            {
                return false;
            }

            return payload.Changes.Any(change =>
                change.Action == DNSRecordDraftAction.Create
                && change.After is not null
                && string.Equals(change.After.Name, recordName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(change.After.RecordType, "TXT", StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Name and type are compared without regard to case, as DNS names are. The content is compared
    /// ordinally, so tokens differing only in letter case do not match.
    /// </summary>
    private static bool MatchesChallengeRecord(DNSRecordResponse row, string recordName, string validationValue)
    {
        return string.Equals(row.Name, recordName, StringComparison.OrdinalIgnoreCase)
               && string.Equals(row.RecordType, "TXT", StringComparison.OrdinalIgnoreCase)
               && string.Equals(row.Content, validationValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Same rule as MatchesChallengeRecord, applied to a draft snapshot instead of a catalogue row.
    /// </summary>
    private static bool MatchesChallengeSnapshot(
        DNSRecordDraftSnapshot snapshot,
        string recordName,
        string validationValue)
    {
        return string.Equals(snapshot.Name, recordName, StringComparison.OrdinalIgnoreCase)
               && string.Equals(snapshot.RecordType, "TXT", StringComparison.OrdinalIgnoreCase)
               && string.Equals(snapshot.Content, validationValue, StringComparison.Ordinal);
    }

    /// <summary>
    /// Soft-deleted provider links, those with DeletedAt set, are not counted. A zone whose links
    /// are all deleted is refused as if it had none.
    /// </summary>
    private async Task EnsureProvidersAttachedAsync(string parentDNSName, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var domain = await db.DNSDomains
            .AsNoTracking()
            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == parentDNSName.ToLower(), ct)
            .ConfigureAwait(false);

        if (domain is null)
        {
            throw new InvalidOperationException($"DNS domain \"{parentDNSName}\" was not found.");
        }

        var attached = await db.DNSDomainProviderLinks
            .AsNoTracking()
            .CountAsync(l => l.IdDNSDomain == domain.Id && l.DeletedAt == null, ct)
            .ConfigureAwait(false);

        if (attached == 0)
        {
            throw new InvalidOperationException(
                $"No DNS providers are attached to \"{parentDNSName}\". Attach at least one provider before issuing certificates.");
        }
    }

    /// <summary>
    /// Each round first runs one pending change task and one pending apply batch, then reads the
    /// task state. This lets the wait make progress without a separate worker.
    /// </summary>
    private async Task WaitForLaunchAndRolloutAsync(string parentDNSName, Guid taskId, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow.Add(PushTimeout);
        Guid? syncApplyId = null;
        while (DateTime.UtcNow < deadline)
        {
            // Checked at the top of each round, in addition to the token passed to every awaited
            // call.
            ct.ThrowIfCancellationRequested();
            await changeSets.TryExecuteNextPendingTaskAsync(ct).ConfigureAwait(false);
            await applyBatch.ProcessPendingBatchAsync(ct).ConfigureAwait(false);

            var task = await changeSets.FindExecutionTaskAsync(parentDNSName, taskId, ct).ConfigureAwait(false);
            // A missing task is treated as an error right away instead of being polled until the
            // deadline.
            if (task is null)
            {
                throw new InvalidOperationException("DNS change task was not found after launch.");
            }

            if (task.Status == AlreLioTaskStatus.Failed)
            {
                // The failure text from the task payload is shortened and put on one line before
                // it is logged and shown in the exception message.
                var detail = SanitizeOperatorDetail(TryReadExecutionFailure(task.PayloadJson));
                logger.LogWarning(
                    "DNS change task {TaskId} failed for zone {ParentDNSName}: {Detail}",
                    taskId,
                    parentDNSName,
                    detail);
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(detail)
                    ? "DNS records could not be pushed to providers. Check DNS provider configuration and try again."
                    : $"DNS records could not be pushed to providers: {detail}");
            }

            // Completed alone is not enough when the payload names a sync apply; provider rollout
            // must also reach a terminal state. With no apply id the task's completion is final.
            if (task.Status == AlreLioTaskStatus.Completed)
            {
                // Read once and then cached across rounds, because a completed task's payload is
                // not expected to change.
                syncApplyId ??= TryReadSyncApplyId(task.PayloadJson);
                if (syncApplyId is null)
                {
                    return;
                }

                if (await IsSyncApplyTerminalFailureAsync(syncApplyId.Value, ct).ConfigureAwait(false))
                {
                    throw new InvalidOperationException(
                        "DNS providers could not apply the ACME challenge record. Check provider configuration and try again.");
                }

                if (await IsSyncApplyTerminalSuccessAsync(syncApplyId.Value, ct).ConfigureAwait(false))
                {
                    return;
                }
            }

            // Also reached when the task has completed but the apply is still in progress, so
            // rollout is polled at the same interval.
            await Task.Delay(PollInterval, ct).ConfigureAwait(false);
        }

        throw new InvalidOperationException(
            "Timed out waiting for DNS providers to apply the ACME challenge record. Try again or check provider connectivity.");
    }

    /// <summary>
    /// A partial rollout counts as failure here, so a challenge record that only some providers
    /// accepted stops the present.
    /// </summary>
    private async Task<bool> IsSyncApplyTerminalFailureAsync(Guid applyId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var state = await db.DNSSyncApplies
            .AsNoTracking()
            .Where(a => a.Id == applyId && a.DeletedAt == null)
            .Select(a => a.State)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        return state is SyncApplyState.Failed or SyncApplyState.CommittedRolloutFailed or SyncApplyState.CommittedRolloutPartial;
    }

    /// <summary>
    /// A commit with no rollout counts as success, like a completed rollout.
    /// </summary>
    private async Task<bool> IsSyncApplyTerminalSuccessAsync(Guid applyId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var state = await db.DNSSyncApplies
            .AsNoTracking()
            .Where(a => a.Id == applyId && a.DeletedAt == null)
            .Select(a => a.State)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        return state is SyncApplyState.CommittedRolloutComplete or SyncApplyState.CommittedNoRollout;
    }

    /// <summary>
    /// Verifies the pushed record by its staged id. If that row is gone, it falls back to a
    /// name/type/trimmed-value search, and the id of whichever row it finds is returned.
    /// </summary>
    private async Task<Guid> EnsureRecordAlignedAsync(
        string parentDNSName,
        Guid recordId,
        string recordName,
        string validation,
        CancellationToken ct)
    {
        var row = await changeSets.FindEffectiveAsync(parentDNSName, recordId, ct).ConfigureAwait(false);
        if (row is null)
        {
            var fallback = await changeSets.ListEffectiveAsync(parentDNSName, ct).ConfigureAwait(false);
            row = fallback.FirstOrDefault(r =>
                string.Equals(r.Name, recordName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.RecordType, "TXT", StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.Content, validation.Trim(), StringComparison.Ordinal));

            if (row is not null)
            {
                logger.LogWarning(
                    "ACME challenge staged record {StagedId} was not found after launch; resolved row {ResolvedId} by name {RecordName}.",
                    recordId,
                    row.Id,
                    recordName);
            }
        }

        if (row is null)
        {
            throw new InvalidOperationException(
                "The ACME challenge record was not found after push. Try again or contact support.");
        }

        // A row still waiting to be pushed means the providers do not serve it yet, so validation
        // would likely fail.
        if (row.PendingPush != DNSRecordPendingPushKind.None)
        {
            throw new InvalidOperationException(
                "The ACME challenge record is still pending DNS push. Wait for sync to finish and try again.");
        }

        if (row.CatalogueSyncState == DNSRecordCatalogueSyncState.Mismatch)
        {
            logger.LogWarning(
                "ACME challenge record {RecordId} in {ParentDNSName} conflicts with provider data.",
                recordId,
                parentDNSName);
            throw new InvalidOperationException(
                "DNS providers report a conflicting ACME challenge value. Resolve the conflict and try again.");
        }

        // States other than FullSync and Mismatch are accepted, with only an informational log.
        if (row.CatalogueSyncState != DNSRecordCatalogueSyncState.FullSync)
        {
            logger.LogInformation(
                "ACME challenge record {RecordId} in {ParentDNSName} accepted after rollout (sync state {SyncState}).",
                row.Id,
                parentDNSName,
                row.CatalogueSyncState);
        }

        return row.Id;
    }

    /// <summary>
    /// Returns Guid.Empty when nothing matches, which CleanupAsync treats as nothing to delete.
    /// </summary>
    private async Task<Guid> FindChallengeRecordIdAsync(
        string parentDNSName,
        string challengeDomain,
        string? validation,
        CancellationToken ct)
    {
        var recordName = BuildChallengeRecordName(challengeDomain, parentDNSName);
        var effective = await changeSets.ListEffectiveAsync(parentDNSName, ct).ConfigureAwait(false);
        var match = effective.FirstOrDefault(r =>
            string.Equals(r.Name, recordName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.RecordType, "TXT", StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrWhiteSpace(validation)
                || string.Equals(r.Content, validation.Trim(), StringComparison.Ordinal)));

        return match?.Id ?? Guid.Empty;
    }

    private static string BuildChallengeRecordName(string challengeDomain, string parentDNSName)
    {
        var trimmedDomain = challengeDomain.Trim().TrimEnd('.');
        var trimmedParent = parentDNSName.Trim().TrimEnd('.');
        var challengeFqdn = $"_acme-challenge.{trimmedDomain}";
        return DNSZoneRecordClassifier.ToRelativeOwnerFromZoneFqdn(challengeFqdn, trimmedParent);
    }

    private static string ChallengeKey(string parentDNSName, string challengeDomain, string validation)
        => $"{parentDNSName.ToLowerInvariant()}|{challengeDomain.ToLowerInvariant()}|{validation.Trim()}";

    /// <summary>
    /// Returns null for blank or unreadable JSON and for a payload without an apply id. The caller
    /// then treats the completed task as final.
    /// </summary>
    private static Guid? TryReadSyncApplyId(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(payloadJson, DNSJsonContext.Default.DNSRecordExecutionPayload);
            return payload?.SyncApplyId;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Turns CRLF and LF into spaces; a lone carriage return is left in place. The result is capped
    /// at 300 characters plus "...", so a 450-character detail becomes 303 characters.
    /// </summary>
    private static string? SanitizeOperatorDetail(string? detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return null;
        }

        var trimmed = detail.Trim().Replace("\r\n", " ").Replace('\n', ' ');
        return trimmed.Length <= 300 ? trimmed : $"{trimmed[..300]}...";
    }

    /// <summary>
    /// Any parse failure yields null, so the caller falls back to the generic provider message.
    /// </summary>
    private static string? TryReadExecutionFailure(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return null;
        }

        try
        {
            var payload = JsonSerializer.Deserialize(payloadJson, DNSJsonContext.Default.DNSRecordExecutionPayload);
            return payload?.FailureDetails;
        }
        catch
        {
            return null;
        }
    }
}
