/*
 * Applies DNS sync decisions for one domain in two stages, each using its own short-lived
 * DbContext from the factory. InsertAcceptedTicketAsync stores an Accepted apply ticket and a
 * running tracking task and leaves the zone alone. RunCommittedPhaseAsync later takes that apply
 * id and, inside one transaction that holds a row lock on the domain, does several steps: it
 * rechecks the snapshot and the ticket, validates and orders the decisions, writes one decision
 * row and one pending outbox op per step, bumps the desired-state revision, and commits.
 * MarkTicketFailedAsync sets a ticket to Failed with a classified reason and fails its linked and
 * tracking tasks.
 */
using System.Data;
using AlreLio.Api.Auth;
using AlreLio.DNS.Sync;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>Transactional apply: validate → persist apply/decisions/ops → commit.</summary>
public sealed class DNSZoneSyncApplyWorkflow : IDNSZoneSyncApplyWorkflow
{
    /// <summary>
    /// Each public method creates and disposes its own context from this factory, so no tracked
    /// entities carry over between calls.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;
    private readonly ISyncApplyAuditPublisher _syncAudit;
    private readonly ILinkedDNSRecordTaskCompletionService _linkedTasks;
    private readonly IDNSSyncApplyTrackingTaskService _trackingTasks;
    private readonly ILogger<DNSZoneSyncApplyWorkflow> _logger;

    public DNSZoneSyncApplyWorkflow(
        IDbContextFactory<AlreLioDbContext> dbFactory,
        ISyncApplyAuditPublisher syncAudit,
        ILinkedDNSRecordTaskCompletionService linkedTasks,
        IDNSSyncApplyTrackingTaskService trackingTasks,
        ILogger<DNSZoneSyncApplyWorkflow> logger)
    {
        _dbFactory = dbFactory;
        _syncAudit = syncAudit;
        _linkedTasks = linkedTasks;
        _trackingTasks = trackingTasks;
        _logger = logger;
    }

    /// <summary>Inserts Accepted ticket + tracking task only (no zone mutation).</summary>
    public async Task<DNSSyncApplyTicketInsertResult> InsertAcceptedTicketAsync(
        string DNSName,
        ManagementPrincipal principal,
        DNSSyncApplyRequest request,
        string correlationId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // The name match is case-insensitive because both sides are lowercased, and a missing
        // domain throws before anything is added.
        var domain = await db.DNSDomains.AsNoTracking()
            .FirstOrDefaultAsync(d => d.DNSName.ToLower() == DNSName.ToLower(), ct)
            .ConfigureAwait(false)
            ?? throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

        // The linked task is checked before any row is written. RunCommittedPhaseAsync repeats the
        // same check later, in its own context and transaction.
        await DNSLinkedDraftTaskValidator.ValidateAsync(
            db,
            request.IdLinkedAlreLioTask,
            DNSName,
            domain.Id,
            ct).ConfigureAwait(false);

        // applyId is returned to the caller and is the key RunCommittedPhaseAsync and
        // MarkTicketFailedAsync use to find this ticket again.
        var applyId = Guid.NewGuid();
        var trackingTaskId = Guid.NewGuid();
        var now = DateTime.UtcNow;
        // The tracking task starts as Running. The committed phase completes it only for
        // CommittedNoRollout, and MarkTicketFailedAsync marks it failed.
        db.Tasks.Add(new AlreLioTaskEntity
        {
            Id = trackingTaskId,
            TaskType = "dns_sync.apply",
            Status = AlreLioTaskStatus.Running,
            RequestedBy = principal.UserId,
            PayloadJson = DNSSyncApplyTrackingPayloadBuilder.Accepted(
                applyId,
                DNSName,
                request.SnapshotId,
                request.IdLinkedAlreLioTask),
            PreviousStateJson = null,
            CreatedAt = now,
            StartedAt = now,
            CorrelationId = correlationId
        });

        // Only the requested decision count is known here. The applied decision count and the
        // provider op count stay zero until the committed phase fills them in.
        db.DNSSyncApplies.Add(new DNSSyncApplyEntity
        {
            Id = applyId,
            IdDNSDomain = domain.Id,
            RequestedByUserId = principal.UserId,
            CorrelationId = correlationId,
            SnapshotId = request.SnapshotId,
            DecisionCountRequested = request.Decisions.Count,
            DecisionCountApplied = 0,
            ProviderOpCount = 0,
            IdLinkedAlreLioTask = request.IdLinkedAlreLioTask,
            IdTrackingAlreLioTask = trackingTaskId,
            IdPredecessorDNSSyncApply = request.IdPredecessorDNSSyncApply,
            State = SyncApplyState.Accepted,
            CreatedAt = now
        });

        // One SaveChangesAsync writes the task and the ticket together, so a failure leaves
        // neither row behind.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        return new DNSSyncApplyTicketInsertResult(applyId, trackingTaskId);
    }

    /// <summary>
    /// Runs the zone-changing stage for a ticket created by InsertAcceptedTicketAsync. Any
    /// exception before commit rolls back every write and releases the domain lock.
    /// </summary>
    public async Task RunCommittedPhaseAsync(
        Guid applyId,
        string DNSName,
        DNSSyncApplyRequest request,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The transaction makes the decision rows, outbox ops, revision bump, ticket update and
        // task updates commit or disappear together.
        await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

        try
        {
            var domainId = await db.DNSDomains.AsNoTracking()
                .Where(d => d.DNSName.ToLower() == DNSName.ToLower())
                .Select(d => d.Id)
                .FirstOrDefaultAsync(ct).ConfigureAwait(false);
            // Selecting Id with FirstOrDefaultAsync yields Guid.Empty when no row matches, so an
            // empty id means the domain was not found.
            if (domainId == Guid.Empty)
                throw new InvalidOperationException($"Domain \"{DNSName}\" was not found.");

            await DNSLinkedDraftTaskValidator.ValidateAsync(
                db,
                request.IdLinkedAlreLioTask,
                DNSName,
                domainId,
                ct).ConfigureAwait(false);

            // The FOR UPDATE row lock on the domain is held until commit or rollback. Concurrent
            // applies for the same domain therefore queue here, and the snapshot check and the
            // revision increment below cannot interleave.
            await db.Database.ExecuteSqlInterpolatedAsync(
                $"SELECT id FROM dns_domain WHERE id = {domainId} FOR UPDATE",
                ct).ConfigureAwait(false);

            // The domain is loaded after the lock and is tracked, unlike the earlier lookup, so
            // the DesiredStateRevision increment is saved. Providers are included for
            // ValidateAndPlan.
            var domain = await db.DNSDomains.Include(d => d.Providers)
                .FirstAsync(d => d.Id == domainId, ct).ConfigureAwait(false);

            // The snapshot id is derived from DesiredStateRevision. Every committed apply
            // increments that revision, so a second apply carrying the same snapshot id fails as
            // stale.
            var currentSnapshot = DNSZoneDriftReportService.ComputeSnapshotId(domain.DesiredStateRevision);
            if (!string.Equals(currentSnapshot, request.SnapshotId, StringComparison.Ordinal))
                throw new SnapshotStaleException();

            var ticket = await db.DNSSyncApplies
                .FirstAsync(a => a.Id == applyId, ct).ConfigureAwait(false);
            // A ticket passes this check only while Accepted. After commit it becomes one of the
            // Committed states, so the committed phase cannot run twice for one ticket.
            if (ticket.State != SyncApplyState.Accepted)
                throw new DNSSyncApplyValidationException("InvalidTicketState", "Apply ticket is not in accepted state.");

            // The values are nullable Guids, so a ticket and a request that both have no linked
            // task match.
            if (ticket.IdLinkedAlreLioTask != request.IdLinkedAlreLioTask)
                throw new DNSSyncApplyValidationException(
                    "LinkedTaskMismatch",
                    "The apply ticket's linked task does not match the submitted request.");
            ticket.ApplyStartedAt = DateTime.UtcNow;

            // Validation runs inside the transaction, so a rejected decision list rolls back the
            // lock and ApplyStartedAt.
            var plan = ValidateAndPlan(domain, request);
            var applied = 0;
            var providerOps = 0;
            var now = DateTime.UtcNow;

            foreach (var step in plan.Steps)
            {
                var decisionRow = new DNSSyncApplyDecisionEntity
                {
                    Id = Guid.NewGuid(),
                    IdDNSSyncApply = applyId,
                    IdDNSProvider = step.ProviderId,
                    RrsetName = step.Op.RrsetNameKey,
                    RrsetType = step.Op.RrsetType,
                    ValueContent = step.Op.Content,
                    Choice = step.Choice,
                    ProviderOutcomeState = DNSSyncProviderOutcomeState.Pending,
                    AppliedDbChange = DNSSyncAppliedDbChange.None
                };

                // The pre-image records the current user-origin, non-deleted record whose content,
                // normalized type and normalized name match the op, as it was before this apply.
                var existingRow = await FindUserRowForOp(db, domain, step.Op, ct).ConfigureAwait(false);
                decisionRow.PreImageDbValueJson = DNSSyncPreImageJson.SerializeDb(existingRow);
                // The observed TTL goes into the pre-image only for UpdateTtlOnProvider ops. For
                // every other kind it is null.
                decisionRow.PreImageObservedValueJson = DNSSyncPreImageJson.SerializeObserved(
                    step.Op.Content,
                    ObservedTtlForPreimage(step.Op),
                    null);

                // The pre-image is built before this check, but the row is added only later. Any
                // non-KeepDb choice throws and rolls back the whole apply, including steps already
                // processed.
                if (step.Choice != DNSSyncDecisionChoice.KeepDb)
                    throw new DNSSyncApplyValidationException("UnsupportedDecisionChoice", "DNS sync now only accepts keepDb decisions.");

                // ApplyKeepDbAsync changes no database record. For each of the three accepted
                // kinds it returns DbChange None, no affected id, and a new outbox op.
                var result = await ApplyKeepDbAsync(
                    db,
                    domain,
                    decisionRow,
                    step,
                    now,
                    ct).ConfigureAwait(false);
                decisionRow.AppliedDbChange = result.Db;
                decisionRow.IdDNSRecord = result.AffectedId;
                if (result.Outbox != null)
                {
                    // The outbox op is saved in the same transaction as the decision row that
                    // references it by IdDNSZoneApplyOp.
                    db.DNSZoneApplyOps.Add(result.Outbox);
                    decisionRow.IdDNSZoneApplyOp = result.Outbox.Id;
                    providerOps++;
                }

                db.DNSSyncApplyDecisions.Add(decisionRow);
                applied++;
            }

            // This increment changes the snapshot id computed from the revision, so any diff taken
            // before this apply is rejected as stale from now on.
            domain.DesiredStateRevision++;

            ticket.DecisionCountApplied = applied;
            ticket.ProviderOpCount = providerOps;
            // CommittedNoRollout is only used when no provider operation was queued, so nothing is left to
            // reconcile. CommittedPendingRollout means outbox ops are still pending and something else brings
            // the apply to its final state.
            ticket.State = providerOps > 0 ? SyncApplyState.CommittedPendingRollout : SyncApplyState.CommittedNoRollout;
            ticket.ApplyCommittedAt = now;
            // The state is captured so the code after commit can decide on finalization without
            // reading the ticket again.
            var committedApplyState = ticket.State;

            // The linked task is set back to Running with its error cleared. It is finished only
            // after commit, and only when the apply reached CommittedNoRollout.
            if (ticket.IdLinkedAlreLioTask is { } linkTaskId)
            {
                // FirstAsync throws if the linked task row is missing, which rolls back the whole
                // apply.
                var linkTask = await db.Tasks.FirstAsync(t => t.Id == linkTaskId, ct).ConfigureAwait(false);
                linkTask.Status = AlreLioTaskStatus.Running;
                linkTask.ErrorMessage = null;
            }

            if (ticket.IdTrackingAlreLioTask is { } trackId)
            {
                var trackTask = await db.Tasks.FirstAsync(t => t.Id == trackId, ct).ConfigureAwait(false);
                // The Accepted payload is replaced with a post-commit summary that holds the
                // state, the applied count and the provider op count.
                trackTask.PayloadJson = DNSSyncApplyTrackingPayloadBuilder.AfterCommit(
                    applyId,
                    domain.DNSName,
                    request.SnapshotId,
                    committedApplyState,
                    applied,
                    providerOps,
                    ticket.IdLinkedAlreLioTask);
                if (committedApplyState == SyncApplyState.CommittedNoRollout)
                {
                    trackTask.Status = AlreLioTaskStatus.Completed;
                    trackTask.CompletedAt = now;
                    trackTask.ErrorMessage = null;
                }
            }

            // Nothing written in this method is visible to other connections until CommitAsync.
            // SaveChangesAsync alone still leaves the data inside the open transaction.
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
            _logger.LogInformation(
                "Dns sync apply {ApplyId} committed for {DNSName}: decisions={Decisions}, providerOps={Ops}",
                applyId,
                DNSName,
                applied,
                providerOps);

            // Publishing and finalizing happen only after CommitAsync, so they never report work
            // that a rollback could still undo. A failure here still goes through the catch block,
            // which leaves the committed transaction alone and rethrows.
            await _syncAudit.PublishCommitSucceededAsync(applyId, ct).ConfigureAwait(false);

            // The linked task is finalized only for CommittedNoRollout. For
            // CommittedPendingRollout it stays Running while the outbox ops are pending.
            if (committedApplyState == SyncApplyState.CommittedNoRollout)
                await _linkedTasks.FinalizeLinkedTaskForTerminalApplyAsync(applyId, ct).ConfigureAwait(false);
        }
        catch
        {
            // Rollback uses CancellationToken.None so that a cancelled request still releases the
            // lock and drops the partial writes before the exception is rethrown. Once CommitAsync
            // has completed the context no longer holds the transaction, and it is not rolled back.
            if (db.Database.CurrentTransaction is not null)
                await tx.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // The original exception is rethrown unchanged. This method does not mark the ticket
            // failed; MarkTicketFailedAsync does that separately.
            throw;
        }
    }

    /// <summary>
    /// Uses a fresh context outside any apply transaction, so the failure is stored even after the
    /// committed phase rolled back. ExecuteUpdateAsync changes the row directly without checking
    /// its current state, and a missing id simply updates zero rows. After that come the linked
    /// task, the tracking task, the log entry and the audit event, in that order.
    /// </summary>
    public async Task MarkTicketFailedAsync(Guid applyId, Exception ex, CancellationToken ct = default)
    {
        // The reason is classified once and reused for the ticket, both tasks, the log and the
        // audit event.
        var reason = DNSSyncFailureClassifiers.Classify(ex);
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        await db.DNSSyncApplies.Where(a => a.Id == applyId)
            .ExecuteUpdateAsync(s => s
                .SetProperty(a => a.State, SyncApplyState.Failed)
                .SetProperty(a => a.FailureReason, reason)
                .SetProperty(a => a.CompletedAt, DateTime.UtcNow), ct).ConfigureAwait(false);

        await _linkedTasks.FailLinkedTaskOnApplyCommitFailureAsync(applyId, reason, ct).ConfigureAwait(false);
        await _trackingTasks.MarkFailedAsync(applyId, reason, ct).ConfigureAwait(false);

        _logger.LogWarning(ex, "Dns sync apply {ApplyId} failed: {Reason}", applyId, reason);
        await _syncAudit.PublishCommitFailedAsync(applyId, reason, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Rejects the whole request on the first bad decision. Otherwise it returns one step per
    /// decision, with the type normalized and the steps sorted for execution.
    /// </summary>
    private static PlannedSteps ValidateAndPlan(DNSDomainEntity domain, DNSSyncApplyRequest request)
    {
        // An empty decision list is rejected here, so a committed apply always has at least one
        // step.
        if (request.Decisions.Count == 0)
            throw new DNSSyncApplyValidationException("DecisionsRequired", "At least one decision is required.");

        var attachedProviderIds = domain.Providers.Select(p => p.Id).ToHashSet();
        var seenOps = new HashSet<Guid>();
        var steps = new List<PlannedStep>();

        foreach (var d in request.Decisions)
        {
            if (!attachedProviderIds.Contains(d.ProviderId))
                throw new DNSSyncApplyValidationException(
                    "UnknownProvider",
                    $"Provider \"{d.ProviderId}\" is not attached to this domain.");
            if (d.ValueOp is null)
                throw new DNSSyncApplyValidationException("ValueOpRequired", "Each decision must include valueOp copied from GET sync/diff.");

            var valueOp = d.ValueOp;
            var normalizedType = DNSZoneRecordClassifier.NormalizeType(valueOp.RrsetType);
            // The op id is recomputed from the provider, the name key, the normalized type, the
            // kind and the content. An op whose fields differ from those its id was computed from
            // fails the comparison.
            var expectedOpId = DNSSyncValueOpIds.Compute(
                d.ProviderId,
                valueOp.RrsetNameKey,
                normalizedType,
                valueOp.Kind,
                valueOp.Content);
            if (expectedOpId != valueOp.OpId)
                throw new DNSSyncApplyValidationException(
                    "ValueOpMismatch",
                    "valueOp.opId does not match provider, rrset name key, type, kind, and content.");
            // HashSet.Add returns false when the id is already present, so the second occurrence
            // of an op id throws.
            if (!seenOps.Add(valueOp.OpId))
                throw new DNSSyncApplyValidationException(
                    "DuplicateValueOp",
                    "The same value-op must not appear more than once in the decision list.");

            if (valueOp.Kind == "UpdateTtlOnProvider" && valueOp.ProviderObservedTtlSeconds is null)
                throw new DNSSyncApplyValidationException(
                    "ProviderTtlRequired",
                    "valueOp.providerObservedTtlSeconds is required for UpdateTtlOnProvider.");
            // The op is rebuilt with the normalized type, so FindUserRowForOp and CreateOutbox
            // compare and store that form. Any kind other than the three listed is rejected here.
            var normalizedValueOp = valueOp.Kind switch
            {
                "AddOnProvider" or "DeleteOnProvider" or "UpdateTtlOnProvider" => new DNSSyncValueOpDto(
                    valueOp.OpId,
                    valueOp.RrsetNameKey,
                    normalizedType,
                    valueOp.Kind,
                    valueOp.Content,
                    valueOp.TtlSeconds,
                    valueOp.RequiresDestructiveConfirmation,
                    valueOp.ProviderObservedTtlSeconds),
                _ => throw new DNSSyncApplyValidationException(
                    "UnsupportedOpKind",
                    $"Unsupported value-op kind \"{valueOp.Kind}\".")
            };

            steps.Add(new PlannedStep(d.ProviderId, normalizedValueOp, d.Choice));
        }

        // The steps are sorted so that the outbox ops for each provider are written in a fixed
        // kind order.
        steps.Sort(ComparePlanSteps);
        return new PlannedSteps(steps);
    }

    /// <summary>
    /// Orders steps by provider id, then by kind rank. For example, provider A with [Add x, Delete
    /// y] becomes [Delete y, Add x]. List.Sort is not stable, so steps of equal rank may come out
    /// in any order.
    /// </summary>
    private static int ComparePlanSteps(PlannedStep a, PlannedStep b)
    {
        var provider = a.ProviderId.CompareTo(b.ProviderId);
        if (provider != 0)
            return provider;
        // Ranks only range from 0 to 2, so the subtraction cannot overflow.
        return OpRank(a.Op.Kind) - OpRank(b.Op.Kind);
    }

    private static int OpRank(string kind) => kind switch
    {
        "DeleteOnProvider" => 0,
        "AddOnProvider" => 1,
        "UpdateTtlOnProvider" => 2,
        _ => 2
    };

    private static int? ObservedTtlForPreimage(DNSSyncValueOpDto op) =>
        op.Kind == "UpdateTtlOnProvider" ? op.ProviderObservedTtlSeconds : null;

    /// <summary>
    /// Completes synchronously. Each accepted kind produces only an outbox op for the provider, and
    /// the database records themselves are left as they are.
    /// </summary>
    private static Task<ApplyKeepResult> ApplyKeepDbAsync(
        AlreLioDbContext _,
        DNSDomainEntity domain,
        DNSSyncApplyDecisionEntity decisionRow,
        PlannedStep step,
        DateTime now,
        CancellationToken ct)
    {
        if (step.Op.Kind == "AddOnProvider")
        {
            var outbox = CreateOutbox(step, domain.Id, decisionRow.IdDNSSyncApply, now);
            return Task.FromResult(new ApplyKeepResult(
                DNSSyncAppliedDbChange.None,
                null,
                outbox));
        }

        if (step.Op.Kind == "DeleteOnProvider")
        {
            var outbox = CreateOutbox(step, domain.Id, decisionRow.IdDNSSyncApply, now);
            return Task.FromResult(new ApplyKeepResult(
                DNSSyncAppliedDbChange.None,
                null,
                outbox));
        }

        if (step.Op.Kind == "UpdateTtlOnProvider")
        {
            var outbox = CreateOutbox(step, domain.Id, decisionRow.IdDNSSyncApply, now);
            return Task.FromResult(new ApplyKeepResult(DNSSyncAppliedDbChange.None, null, outbox));
        }

        throw new DNSSyncApplyValidationException(
            "UnsupportedOp",
            $"Unsupported value-op kind \"{step.Op.Kind}\" for KeepDb.");
    }

    /// <summary>
    /// Maps the op kind to an outbox op type and returns a Pending op with zero attempts.
    /// TtlSeconds comes from the op's TtlSeconds, not from the provider-observed TTL.
    /// </summary>
    private static DNSZoneApplyOpEntity CreateOutbox(
        PlannedStep step,
        Guid domainId,
        Guid applySyncId,
        DateTime now)
    {
        var opType = step.Op.Kind switch
        {
            "AddOnProvider" => DNSZoneApplyOpType.Add,
            "DeleteOnProvider" => DNSZoneApplyOpType.Remove,
            "UpdateTtlOnProvider" => DNSZoneApplyOpType.UpdateTtl,
            _ => throw new InvalidOperationException($"Unknown op kind \"{step.Op.Kind}\".")
        };

        return new DNSZoneApplyOpEntity
        {
            Id = Guid.NewGuid(),
            IdDNSSyncApply = applySyncId,
            IdDNSDomain = domainId,
            IdDNSProvider = step.ProviderId,
            RrsetName = step.Op.RrsetNameKey,
            RrsetType = step.Op.RrsetType,
            ValueContent = step.Op.Content,
            TtlSeconds = step.Op.TtlSeconds,
            OpType = opType,
            State = DNSZoneApplyOpState.Pending,
            AttemptCount = 0,
            CreatedAt = now,
            UpdatedAt = now
        };
    }

    /// <summary>
    /// Only records with exactly equal content are loaded, filtered by the query. The type and name
    /// normalization is applied to that list in memory. The first match is returned, or null when
    /// none matches.
    /// </summary>
    private static async Task<DNSRecordEntity?> FindUserRowForOp(
        AlreLioDbContext db,
        DNSDomainEntity domain,
        DNSSyncValueOpDto op,
        CancellationToken ct)
    {
        var nk = op.RrsetNameKey;
        var candidates = await db.DNSRecords
            .Where(r => r.IdDNSDomain == domain.Id
                        && r.Origin == DNSRecordOrigin.User
                        && r.DeletedAt == null
                        && r.Content == op.Content)
            .ToListAsync(ct).ConfigureAwait(false);

        return candidates.FirstOrDefault(r =>
            DNSZoneRecordClassifier.NormalizeType(r.RecordType) == op.RrsetType
            && DNSZoneRecordClassifier.NormalizeRrsetName(r.Name, domain.DNSName) == nk);
    }

    /// <summary>
    /// Wraps the ordered step list that ValidateAndPlan returns.
    /// </summary>
    private readonly record struct PlannedSteps(List<PlannedStep> Steps);

    /// <summary>
    /// ProviderId has already been checked against the domain's attached providers, and Op carries
    /// the normalized type.
    /// </summary>
    private sealed record PlannedStep(Guid ProviderId, DNSSyncValueOpDto Op, DNSSyncDecisionChoice Choice);

    /// <summary>
    /// Db and AffectedId are copied onto the decision row. When Outbox is not null, it is queued
    /// and counted as a provider op.
    /// </summary>
    private readonly record struct ApplyKeepResult(
        DNSSyncAppliedDbChange Db,
        Guid? AffectedId,
        DNSZoneApplyOpEntity? Outbox);
}
