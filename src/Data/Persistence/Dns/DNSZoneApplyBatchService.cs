/*
 * Works through queued DNS zone apply operations in batches of at most 25, oldest first. It pushes
 * each record change to the operation's DNS provider and records the result on the operation and
 * on any linked apply decision. Each operation is claimed with a conditional update, then loaded
 * with its provider and credential secret. When the credential can be decrypted, it is passed to
 * the push. For Bind and Rfc2136 providers with a server address, a successful push is followed by
 * an AXFR fetch that is upserted into the catalogue, and a failed fetch turns the operation
 * Failed. After each claimed operation, the parent rollout is closed once none of its live
 * operations remain Pending or InFlight.
 */
using AlreLio.Background;
using AlreLio.DNS.Push;
using AlreLio.DNS.Sync;
using AlreLio.Kmc;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Diagnostics;
using System.Linq.Expressions;
using AlreLio.Persistence;
using AlreLio.Shared.Hosting;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Dns;

public sealed class DNSZoneApplyBatchService : IDNSZoneApplyBatchService
{
    private IDbContextFactory<AlreLioDbContext> _dbFactory;
    private IDNSRecordPushApplier _recordPusher;
    private IKeyManagementCore _kmc;
    private ICatalogueDNSRecordMutationService _DNSRecords;
    private ISyncApplyAuditPublisher _syncAudit;
    private ILinkedDNSRecordTaskCompletionService _linkedTasks;
    private IDNSSyncApplyTrackingTaskService _DNSSyncApplyTrackingTasks;
    private ILogger<DNSZoneApplyBatchService> _logger;
    /// <summary>
    /// Retry ceiling. A failed push on the 4th claimed attempt sends the op back to Pending, while
    /// a failed push on the 5th sets it to Failed.
    /// </summary>
    private const int MaxAttempts = 5;

    public DNSZoneApplyBatchService(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        IDNSRecordPushApplier recordPusher,
        IKeyManagementCore kmc,
        ICatalogueDNSRecordMutationService DNSRecords,
        ISyncApplyAuditPublisher syncAudit,
        ILinkedDNSRecordTaskCompletionService linkedTasks,
        IDNSSyncApplyTrackingTaskService DNSSyncApplyTrackingTasks,
        ILogger<DNSZoneApplyBatchService> logger)
    {
        _dbFactory = dbFactory;
        _recordPusher = recordPusher;
        _kmc = kmc;
        _DNSRecords = DNSRecords;
        _syncAudit = syncAudit;
        _linkedTasks = linkedTasks;
        _DNSSyncApplyTrackingTasks = DNSSyncApplyTrackingTasks;
        _logger = logger;
    }

    /// <summary>
    /// Only the ids are read, without tracking, and each is then claimed separately. An op taken by
    /// another worker in the meantime is simply skipped. Soft-deleted ops are never picked.
    /// </summary>
    public async Task ProcessPendingBatchAsync(CancellationToken ct = default)
    {
        await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        List<Guid> ids = await db.DNSZoneApplyOps.AsNoTracking()
            .Where(o => o.State == DNSZoneApplyOpState.Pending && o.DeletedAt == null)
            .OrderBy(o => o.CreatedAt)
            .Select(o => o.Id)
            .Take(25)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        foreach (Guid opId in ids)
            await ProcessOneOpAsync(opId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs one op from claim to rollout check, using its own context. Because the claim runs as a
    /// bulk update, the entity load that follows already sees the new state and attempt count.
    /// </summary>
    private async Task ProcessOneOpAsync(Guid opId, CancellationToken ct)
    {
        DateTime stamp = DateTime.UtcNow;
        await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Claim by conditional update: only a row still Pending and not deleted flips to InFlight,
        // so when two workers race for the same op, one sees 1 and the other 0. AttemptCount is
        // bumped here, before the push, so an attempt counts even if the process dies mid-push.
        int claimed = await db.DNSZoneApplyOps
            .Where(o => o.Id == opId && o.State == DNSZoneApplyOpState.Pending && o.DeletedAt == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(o => o.State, DNSZoneApplyOpState.InFlight)
                .SetProperty(o => o.AttemptCount, o => o.AttemptCount + 1)
                .SetProperty(o => o.UpdatedAt, stamp), ct)
            .ConfigureAwait(false);

        // Zero rows means another worker won the claim, or the op is no longer Pending or has been
        // deleted.
        if (claimed == 0)
            return;

        // The provider and its credential secret are included because both the push and the AXFR
        // need the server address, type, TSIG algorithm and credential.
        DNSZoneApplyOpEntity op = await db.DNSZoneApplyOps
            .AsSplitQuery()
            .Include(o => o.DNSProvider)
            .ThenInclude(p => p.CredentialSecret)
            .FirstAsync(o => o.Id == opId, ct)
            .ConfigureAwait(false);

        DNSSyncApplyDecisionEntity? applyDecision = await db.DNSSyncApplyDecisions
            .FirstOrDefaultAsync(d => d.IdDNSZoneApplyOp == opId, ct)
            .ConfigureAwait(false);
        // The decision is reset and saved before the push, so while the push runs it does not
        // still show a previous attempt's outcome.
        if (applyDecision is not null)
        {
            applyDecision.ProviderOutcomeState = DNSSyncProviderOutcomeState.Pending;
            applyDecision.ProviderOutcomeMessage = null;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        int attemptCountAfterClaim = op.AttemptCount;

        string zoneDNSName = await db.DNSDomains.AsNoTracking()
            .Where(d => d.Id == op.IdDNSDomain)
            .Select(d => d.DNSName)
            .FirstAsync(ct)
            .ConfigureAwait(false);

        // The credential stays null when the provider has no secret or decryption fails. In both
        // cases the push still runs with a null credential.
        string? credPlain = null;
        if (op.DNSProvider.CredentialSecret is not null)
        {
            try
            {
                credPlain = EncryptedSecretFactory.DecryptUtf8(op.DNSProvider.CredentialSecret, _kmc);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not decrypt provider credential for apply op {OpId}.", opId);
            }
        }

        // Null when there is no decision, the pre-image JSON is blank, or it cannot be parsed.
        int? observedTtl = TryParseObservedTtl(applyDecision?.PreImageObservedValueJson);

        DNSRecordPushResult push;
        // Any failure other than cancellation becomes a failed result with a generic message, so
        // the op still gets its state written below. Cancellation is rethrown before anything else
        // is saved.
        try
        {
            push = await _recordPusher.ApplyAsync(
                new DNSZonePushOperationContext(
                    zoneDNSName,
                    op.DNSProvider.ServerAddress ?? "",
                    op.DNSProvider.ProviderType,
                    op.DNSProvider.TsigAlgorithm,
                    credPlain,
                    op.OpType,
                    op.RrsetName,
                    op.RrsetType,
                    op.ValueContent,
                    op.TtlSeconds,
                    observedTtl),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Dns record manager failed for op {OpId}: {Detail}", opId, OperatorLogDiagnostics.DescribeFailure(ex));
            push = new DNSRecordPushResult(false, "DNS record update failed.");
        }

        string? err = push.ErrorMessage;

        // For example, a failure with attemptCountAfterClaim 2 returns the op to Pending for a
        // later batch, while a failure with 5 makes it Failed.
        op.State = push.Ok ? DNSZoneApplyOpState.Done
            : attemptCountAfterClaim >= MaxAttempts ? DNSZoneApplyOpState.Failed
            : DNSZoneApplyOpState.Pending;
        op.UpdatedAt = DateTime.UtcNow;
        if (push.Ok)
        {
            op.LastError = null;
            op.CompletedAt = op.UpdatedAt;
        }
        else
        {
            op.LastError = Truncate(err, 2048);
            // CompletedAt is set only when the failure is terminal. An op going back to Pending
            // keeps it null.
            op.CompletedAt = op.State == DNSZoneApplyOpState.Failed ? op.UpdatedAt : null;
        }

        if (applyDecision is not null)
        {
            // The decision is marked Failed on every unsuccessful push, even when the op itself
            // returns to Pending for another attempt.
            applyDecision.ProviderOutcomeState = push.Ok ? DNSSyncProviderOutcomeState.Done : DNSSyncProviderOutcomeState.Failed;
            applyDecision.ProviderOutcomeMessage = push.Ok ? null : Truncate(err, 2048);
        }

        // Saved before the AXFR, so the push outcome is kept even if verification throws or is
        // cancelled.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // Verification runs only after a successful push. A false result overrides the Done state
        // just saved with Failed, on both the op and the decision.
        if (push.Ok && !await TryAxfrRefreshAsync(zoneDNSName, op.IdDNSProvider, op.DNSProvider, credPlain, ct).ConfigureAwait(false))
        {
            op.State = DNSZoneApplyOpState.Failed;
            op.LastError = "Post-apply AXFR verification failed.";
            op.CompletedAt = DateTime.UtcNow;
            op.UpdatedAt = op.CompletedAt.Value;
            if (applyDecision is not null)
            {
                applyDecision.ProviderOutcomeState = DNSSyncProviderOutcomeState.Failed;
                applyDecision.ProviderOutcomeMessage = "Post-apply AXFR verification failed.";
            }

            await db.SaveChangesAsync(ct).ConfigureAwait(false);
        }

        // Runs after every claimed op, whatever its outcome, so the op that finishes last in a
        // rollout is the one that closes it.
        await TryFinalizeApplyRolloutAsync(op.IdDNSSyncApply, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true without fetching when the provider is not Bind or Rfc2136, or has no server
    /// address. A successful push is then accepted without verification.
    /// </summary>
    private async Task<bool> TryAxfrRefreshAsync(
        string zoneDNSName,
        Guid providerId,
        DNSProviderEntity provider,
        string? credPlain,
        CancellationToken ct)
    {
        if (provider.ProviderType is not (DNSProviderType.Bind or DNSProviderType.Rfc2136))
            return true;

        if (string.IsNullOrWhiteSpace(provider.ServerAddress))
            return true;

        // Sync status goes to Running before the fetch, and every failure path below sets Failed,
        // so the status never stays Running after a non-cancelled failure.
        await _DNSRecords
            .SetExternalZoneSyncStatusAsync(zoneDNSName, providerId, DNSProviderSyncStatus.Running, null, ct)
            .ConfigureAwait(false);

        try
        {
            DNSAxfrFetchResult fetch = await DNSAxfrRecordsFetcher.FetchAsync(
                zoneDNSName,
                provider.ServerAddress,
                provider.TsigAlgorithm,
                credPlain,
                _logger,
                ct).ConfigureAwait(false);

            if (!fetch.Ok)
            {
                await _DNSRecords
                    .SetExternalZoneSyncStatusAsync(zoneDNSName, providerId, DNSProviderSyncStatus.Failed, DateTime.UtcNow, ct)
                    .ConfigureAwait(false);
                _logger.LogWarning("Post-apply AXFR did not succeed for provider {ProviderId} on {Zone}: {Reason}",
                    providerId, zoneDNSName, fetch.FailureReason);
                return false;
            }

            // A false return from the upsert is treated like a failed fetch: the status goes to
            // Failed and verification fails.
            bool upserted = await _DNSRecords.UpsertExternalAsync(zoneDNSName, providerId, fetch.Records, ct).ConfigureAwait(false);
            if (!upserted)
            {
                await _DNSRecords
                    .SetExternalZoneSyncStatusAsync(zoneDNSName, providerId, DNSProviderSyncStatus.Failed, DateTime.UtcNow, ct)
                    .ConfigureAwait(false);
                return false;
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown without resetting the status, so it can stay at Running.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Post-apply AXFR ingest failed for provider {ProviderId} on {Zone}.", providerId, zoneDNSName);
            await _DNSRecords
                .SetExternalZoneSyncStatusAsync(zoneDNSName, providerId, DNSProviderSyncStatus.Failed, DateTime.UtcNow, ct)
                .ConfigureAwait(false);
            return false;
        }
    }

    /// <summary>
    /// Uses a fresh context so it reads the op states as saved by ProcessOneOpAsync, including ops
    /// handled by other workers.
    /// </summary>
    private async Task TryFinalizeApplyRolloutAsync(Guid applyId, CancellationToken ct)
    {
        await using AlreLioDbContext db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        DNSSyncApplyEntity? rollout = await db.DNSSyncApplies
            .Include(a => a.ZoneApplyOps)
            .FirstOrDefaultAsync(a => a.Id == applyId, ct)
            .ConfigureAwait(false);
        // Only a rollout still pending its rollout is finalised, so a rollout already closed by an earlier call
        // is not closed or published twice.
        if (rollout is null || rollout.State != SyncApplyState.CommittedPendingRollout)
            return;

        // Soft-deleted ops are ignored. A rollout with no live ops is left in its current state.
        List<DNSZoneApplyOpEntity> live = rollout.ZoneApplyOps.Where(o => !o.DeletedAt.HasValue).ToList();
        if (live.Count == 0)
            return;

        // While any live op is still waiting or being pushed, the rollout stays open, and a later
        // op's call finalises it.
        if (live.Any(o => o.State is DNSZoneApplyOpState.Pending or DNSZoneApplyOpState.InFlight))
            return;

        DateTime stamp = DateTime.UtcNow;
        bool anyOk = live.Any(o => o.State == DNSZoneApplyOpState.Done);
        bool anyFail = live.Any(o => o.State == DNSZoneApplyOpState.Failed);
        // Done plus Failed gives CommittedRolloutPartial, only Failed gives CommittedRolloutFailed,
        // and anything else gives CommittedRolloutComplete. For example, 3 Done and 1 Failed give
        // CommittedRolloutPartial.
        rollout.State = anyFail && anyOk
            ? SyncApplyState.CommittedRolloutPartial
            : anyFail
                ? SyncApplyState.CommittedRolloutFailed
                : SyncApplyState.CommittedRolloutComplete;
        // An existing completion time is kept, not overwritten.
        rollout.CompletedAt ??= stamp;
        await db.SaveChangesAsync(ct).ConfigureAwait(false);

        // The three follow-ups run only on the call that moves the rollout out of
        // CommittedPendingRollout, after the new state is saved, in this order.
        await _syncAudit.PublishRolloutTerminalAsync(applyId, ct).ConfigureAwait(false);
        await _linkedTasks.FinalizeLinkedTaskForTerminalApplyAsync(applyId, ct).ConfigureAwait(false);
        await _DNSSyncApplyTrackingTasks.FinalizeAfterRolloutAsync(applyId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Any deserialisation error is swallowed and yields null, so a bad pre-image never blocks the
    /// push.
    /// </summary>
    private static int? TryParseObservedTtl(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;

        try
        {
            DNSZoneApplyObservedPre? pre = System.Text.Json.JsonSerializer.Deserialize(
                json,
                AlreLio.Persistence.DNSJsonContext.Default.DNSZoneApplyObservedPre);
            return pre?.TtlSeconds;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Null or empty input is returned unchanged. For example, with max 2048, a 3000-character
    /// message keeps its first 2048 characters.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        string.IsNullOrEmpty(s) || s.Length <= max ? s : s[..max];

    /// <summary>
    /// Blocking entry point that runs the async batch through SyncOverAsync.Run, for callers that
    /// cannot await.
    /// </summary>
    public void ProcessPendingBatch(CancellationToken ct = default) =>
        SyncOverAsync.Run(() => ProcessPendingBatchAsync(ct));
}
