/*
 * Writes operator audit records for DNS sync-apply tickets at the commit-success, commit-failure,
 * rollout-finished and orphaned stages. Each public method independently opens a short-lived
 * database context, loads the ticket together with its DNS domain, skips soft-deleted or missing
 * tickets, attributes the record to the user who requested the apply, and serializes JSON
 * summaries. It then stages one record through the audit logger on that same context and saves it.
 * Cancellation propagates to the caller, while any other error is only logged as a warning, so a
 * failed audit write does not fail the sync flow. The methods share no mutable state and need no
 * particular call order.
 */
using System.Text.Json;
using AlreLio.Api.Auth;
using AlreLio.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>
/// Writes sync-apply <c>operator_audit</c> rows: commit success and failure, aggregate rollout outcome,
/// and orphaned tickets that remained accepted past the janitor threshold.
/// </summary>
public sealed class SyncApplyAuditPublisher : DNS.Sync.ISyncApplyAuditPublisher
{
    /// <summary>
    /// Every publish call creates its own context from this factory and disposes it before
    /// returning, so no context outlives a single call.
    /// </summary>
    private IDbContextFactory<AlreLioDbContext> _dbFactory;

    /// <summary>
    /// Receives the same context each method loaded the ticket from, so the record it adds is
    /// persisted by that method's SaveChangesAsync.
    /// </summary>
    private IOperatorAuditLogger _auditLogger;

    private ILogger<SyncApplyAuditPublisher> _logger;

    /// <summary>
    /// Creates a publisher that writes sync-apply audit records.
    /// </summary>
    /// <param name="dbFactory">Database context factory.</param>
    /// <param name="auditLogger">Operator audit logger.</param>
    /// <param name="logger">Logger instance.</param>
    public SyncApplyAuditPublisher(IDbContextFactory<AlreLioDbContext> dbFactory, IOperatorAuditLogger auditLogger, ILogger<SyncApplyAuditPublisher> logger)
    {
        _dbFactory = dbFactory;
        _auditLogger = auditLogger;
        _logger = logger;
    }

    /// <summary>
    /// Writes a 'sync.apply.commit' audit record with outcome 'success' for a committed apply ticket.
    /// </summary>
    /// <param name="applyId">Apply ticket identifier.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task PublishCommitSucceededAsync(Guid applyId, CancellationToken ct = default)
    {
        try
        {
            // The context is disposed in the finally block below even when the lookup,
            // serialization or save throws.
            var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            try
            {
                // Include loads the domain so its DNSName can label the audit target; rows with a
                // non-null DeletedAt are treated as absent, and an absent ticket writes nothing
                // and logs nothing.
                var a = await db.DNSSyncApplies.Include(a => a.DNSDomain)
                    .FirstOrDefaultAsync(a => a.Id == applyId && a.DeletedAt == null, ct)
                    .ConfigureAwait(false);
                if (a is not null)
                {
                    // The record is attributed to the ticket's RequestedByUserId rather than to
                    // whatever process calls this method.
                    var principal = new Api.Auth.ManagementPrincipal(a.RequestedByUserId, "", false);
                    // Summaries go through the sanitizer using source-generated metadata from
                    // DNSJsonContext; the request side reports the requested decision count and
                    // the response side the applied count and provider operation count.
                    var requestSummary = AuditSummarySanitizer.SerializeSummary(new SyncApplyCommitRequestSummary
                    (
                        ActionType: "commit",
                        SnapshotId: a.SnapshotId,
                        DecisionCount: a.DecisionCountRequested
                    ), DNSJsonContext.Default.SyncApplyCommitRequestSummary);
                    var responseSummary = AuditSummarySanitizer.SerializeSummary(new SyncApplyCommitResponseSummary
                    (
                        ApplyState: a.State.ToString(),
                        AppliedCount: a.DecisionCountApplied,
                        ProviderOps: a.ProviderOpCount
                    ), DNSJsonContext.Default.SyncApplyCommitResponseSummary);
                    // The recorded span starts at ApplyStartedAt, or at CreatedAt when the apply
                    // never recorded a start, and ends at the current UTC time.
                    this._auditLogger.AddRecord(db, principal, "sync.apply.commit",
                        new AuditTarget("dns_domain", a.IdDNSDomain.ToString(), a.DNSDomain.DNSName),
                        "success", a.ApplyStartedAt ?? a.CreatedAt, DateTime.UtcNow,
                        requestSummary, responseSummary, null, applyId, a.CorrelationId);
                    // Nothing reaches the database until this save on the context passed to
                    // AddRecord.
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                }
            }
            finally
            {
                await db.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the general catch so callers still observe it
            // instead of having it logged as an audit failure.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception, including one from disposal, is logged with the apply id and
            // swallowed.
            this._logger.LogWarning(ex, "Sync audit commit success log failed for apply {ApplyId}.", applyId);
        }
    }

    /// <summary>
    /// Writes a 'sync.apply.commit' audit record with outcome 'failure' and the failure reason.
    /// </summary>
    /// <param name="applyId">Apply ticket identifier.</param>
    /// <param name="failureReason">Failure reason text.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task PublishCommitFailedAsync(Guid applyId, string failureReason, CancellationToken ct = default)
    {
        try
        {
            var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            try
            {
                var a = await db.DNSSyncApplies.Include(a => a.DNSDomain)
                    .FirstOrDefaultAsync(a => a.Id == applyId && a.DeletedAt == null, ct)
                    .ConfigureAwait(false);
                if (a is not null)
                {
                    var principal = new Api.Auth.ManagementPrincipal(a.RequestedByUserId, "", false);
                    // The failure request summary carries no decision count, no response summary
                    // is written, and the caller's reason text is sanitized before it is stored as
                    // the failure message.
                    var requestSummary = AuditSummarySanitizer.SerializeSummary(new SyncApplyCommitFailedRequestSummary
                    (
                        ActionType: "commit",
                        SnapshotId: a.SnapshotId
                    ), DNSJsonContext.Default.SyncApplyCommitFailedRequestSummary);
                    this._auditLogger.AddRecord(db, principal, "sync.apply.commit",
                        new AuditTarget("dns_domain", a.IdDNSDomain.ToString(), a.DNSDomain.DNSName),
                        "failure", a.ApplyStartedAt ?? a.CreatedAt, DateTime.UtcNow,
                        requestSummary, null, AuditSummarySanitizer.SanitizeFailureMessage(failureReason),
                        applyId, a.CorrelationId);
                    // Uses the same staging-then-save order as the success path; without this call
                    // the failure record would be discarded with the context.
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                }
            }
            finally
            {
                await db.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failure while recording the commit failure is only logged, so the original commit
            // error handling is not interrupted.
            this._logger.LogWarning(ex, "Sync audit commit failure log failed for apply {ApplyId}.", applyId);
        }
    }

    /// <summary>
    /// Writes a 'sync.apply.rollout' audit record once all provider pushes complete (success or failure).
    /// </summary>
    /// <param name="applyId">Apply ticket identifier.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task PublishRolloutTerminalAsync(Guid applyId, CancellationToken ct = default)
    {
        try
        {
            var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            try
            {
                var a = await db.DNSSyncApplies.Include(a => a.DNSDomain)
                    .FirstOrDefaultAsync(a => a.Id == applyId && a.DeletedAt == null, ct)
                    .ConfigureAwait(false);
                if (a is not null)
                {
                    // Only CommittedRolloutComplete counts as success; every other state the
                    // ticket is in at this point is recorded as a failure with a fixed message.
                    var ok = a.State == Shared.Configuration.SyncApplyState.CommittedRolloutComplete;
                    var principal = new Api.Auth.ManagementPrincipal(a.RequestedByUserId, "", false);
                    // OutcomeState records the exact final state name, so a failure record still
                    // shows which non-complete state the rollout ended in.
                    var summary = AuditSummarySanitizer.SerializeSummary(new SyncApplyRolloutSummary
                    (
                        OutcomeState: a.State.ToString(),
                        ProviderOps: a.ProviderOpCount
                    ), DNSJsonContext.Default.SyncApplyRolloutSummary);
                    // The rollout span starts at ApplyCommittedAt, falling back to CreatedAt, and
                    // the same serialized summary is passed as both request and response summary.
                    this._auditLogger.AddRecord(db, principal, "sync.apply.rollout",
                        new AuditTarget("dns_domain", a.IdDNSDomain.ToString(), a.DNSDomain.DNSName),
                        ok ? "success" : "failure", a.ApplyCommittedAt ?? a.CreatedAt,
                        DateTime.UtcNow, summary, summary,
                        ok ? null : "One or more provider pushes did not complete successfully.",
                        applyId, a.CorrelationId);
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                }
            }
            finally
            {
                await db.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Logged and swallowed like the other publish methods, so a rollout audit error does
            // not surface to the caller.
            this._logger.LogWarning(ex, "Sync audit rollout log failed for apply {ApplyId}.", applyId);
        }
    }

    /// <summary>
    /// Writes a 'sync.apply.orphan' audit record for an abandoned apply ticket.
    /// </summary>
    /// <param name="applyId">Apply ticket identifier.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task PublishOrphanAsync(Guid applyId, CancellationToken ct = default)
    {
        try
        {
            var db = await this._dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
            try
            {
                // Same lookup as the other methods: the domain is loaded for the target name, and
                // soft-deleted or missing tickets produce no record.
                var a = await db.DNSSyncApplies.Include(a => a.DNSDomain).FirstOrDefaultAsync(a => a.Id == applyId && a.DeletedAt == null, ct).ConfigureAwait(false);
                if (a is not null)
                {
                    var principal = new Api.Auth.ManagementPrincipal(a.RequestedByUserId, "", false);
                    var summary = AuditSummarySanitizer.SerializeSummary(new SyncApplyOrphanRequestSummary
                    (
                        ActionType: "orphan",
                        SnapshotId: a.SnapshotId
                    ), DNSJsonContext.Default.SyncApplyOrphanRequestSummary);
                    // Orphan records always carry outcome failure and start at CreatedAt, since an
                    // accepted-but-abandoned ticket has no apply start or commit time to use.
                    this._auditLogger.AddRecord(db, principal, "sync.apply.orphan",
                        new AuditTarget("dns_domain", a.IdDNSDomain.ToString(), a.DNSDomain.DNSName),
                        "failure", a.CreatedAt, DateTime.UtcNow, summary, null,
                        "Ticket remained in accepted state beyond the janitor threshold.", applyId, a.CorrelationId);
                    await db.SaveChangesAsync(ct).ConfigureAwait(false);
                }
            }
            finally
            {
                await db.DisposeAsync();
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // As elsewhere, only cancellation escapes; every other error is reduced to a warning.
            this._logger.LogWarning(ex, "Sync audit orphan log failed for apply {ApplyId}.", applyId);
        }
    }
}
