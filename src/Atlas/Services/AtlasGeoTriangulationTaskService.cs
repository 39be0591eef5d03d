using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using AlreLio.Atlas.Seed;
using AlreLio.Shared.Hosting;
using AlreLio.Data;
using AlreLio.Shared.Api.Atlas;
using AlreLio.Shared.Persistence.Atlas;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;

namespace AlreLio.Atlas.Services;

/// <summary>
/// Returned by enqueue calls, which may hand back an existing open task rather than a new one.
/// </summary>
public sealed record StartAtlasGeoTriangulateResult(Guid IdAgent, Guid TaskId);

/// <summary>
/// Thrown when an enqueue or force request collides with open work the caller's trigger may not
/// displace.
/// </summary>
public sealed class AtlasGeoTriangulationTaskConflictException(string message) : Exception(message);

/// <summary>
/// The synchronous members below are default implementations that block on the async members
/// through SyncOverAsync.Run, so implementers only provide the async ones.
/// </summary>
public interface IAtlasGeoTriangulationTaskService
{
    /// <param name="trigger">
    /// <c>"operator"</c> for a manual "Mark consistent" RIPE sanity check (active-conflict guard:
    /// refuses while this agent has any open geo task), or <c>"startup"</c> for the one-shot
    /// restart pass (same guard + only enqueues never-assessed agents). Polite-jitter triggers
    /// (<c>"scheduled"</c>, <c>"post_publish"</c>) live in <see cref="EnqueueDueScheduledTriangulationTasksAsync"/>;
    /// direct/test callers may pass any label and skip the guard. No global queue serialization.
    /// </param>
    /// <param name="correlationId">
    /// When both enqueue calls happen inside one process cycle (e.g. a RIPE mismatch marking the
    /// agent untrusted while an operator's "mark consistent" enqueues the tiebreaker), pass the
    /// same caller-stable string for both calls. The second call then returns the existing open
    /// task instead of throwing <see cref="AtlasGeoTriangulationTaskConflictException"/> on
    /// <c>geo_triangulation_operator_tiebreaker</c>, so the evidence row exists afterwards.
    /// Ignored for scheduled/startup/allow_guard_bypass calls.
    /// </param>
    Task<StartAtlasGeoTriangulateResult> EnqueueTriangulationTaskAsync(
        Guid agentId,
        string requestedBy,
        string trigger,
        string? correlationId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Scheduled trigger: consider all agents with coordinates, re-evaluates <paramref name="batchSize"/>
    /// POPs, and enqueue those whose location is no longer validated.
    /// </summary>
    Task EnqueueDueScheduledTriangulationTasksAsync(int batchSize, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cold boot: enqueue <c>startup</c> triangulation tasks for every eligible agent. Trust still
    /// gates what may publish; startup conflict rules are trigger-aware (startup passes do not block
    /// other startup passes). Returns the number of tasks enqueued or reused.
    /// </summary>
    Task<int> EnqueueStartupTriangulationForAllEligiblePopsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-plans missing bootstrap rows for one POP using current trust + ownership, then tops up
    /// remaining traceroute-measurable gear. Call from POP coordinate apply after REST /pops PATCH so
    /// the new location is not stale from <see cref="AtlasAgentProbeConsensusJob"/>'s initial plan.
    /// </summary>
    Task RefreshTriangulationPlansForPopAsync(Guid popId, CancellationToken cancellationToken = default);

    /// <summary>
    /// True when a pending task was picked up and run; false when none was run.
    /// </summary>
    Task<bool> TryExecuteNextPendingTaskAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Step every RUNNING agent triangulation task forward (collect / decide / stop on
    /// convergence). Idempotent per task: a task already RUNNING when this pass starts is
    /// advanced exactly once even if its step spans minutes.
    /// </summary>
    Task<bool> TryAdvanceRunningTriangulationTaskAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Step every RUNNING hop triangulation target forward and promote target-level
    /// MEASUREMENT_PENDING rows into resumable target lanes. The target token lives in the
    /// persistent <c>geo_triangulation_hop_targets</c> ledger so restart/release can reuse the
    /// collected dataset instead of resetting the task.
    /// </summary>
    Task<int> TryAdvanceRunningHopTriangulationTasksAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Force a brand-new full triangulation for one POP: releases / cancels in-flight work and
    /// enqueues a fresh agent task, an ASN-owned hop task per ASN-routable hop that still has a
    /// public IPv4, and one operation probe for a hostname-only operation endpoint. No readiness
    /// gates on hops/endpoints — a full measurement is explicitly requested. In test (private)
    /// address space triangulation cannot run at all, so the POP receives "simulated measurement:
    /// success" instead (META coordinates). Throws
    /// <see cref="AtlasGeoTriangulationTaskConflictException"/> while an agent task for the POP is
    /// actively measuring. Bound to the operator "Force triangulation" action.
    /// </summary>
    Task ResetAndForceTriangulationAsync(Guid popId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enqueue a bounded scheduler-owned hop geo refinement after traceroute has persisted the
    /// traceroute identities for this hop.
    /// </summary>
    Task<int> EnqueueHopIpsAfterTracerouteAsync(
        IReadOnlyList<string> hopIps,
        Guid sourceAgentId,
        Guid? targetAgentId,
        IReadOnlyList<AtlasTracerouteHopItem>? tracerouteHops = null,
        CancellationToken cancellationToken = default);

    /// <summary>Enqueue stale or startup-ready hop geo refinements in small batches.</summary>
    Task<int> EnqueueDuePendingHopMeasurementsAsync(int batchSize, CancellationToken cancellationToken = default);

    /// <summary>
    /// Operator-initiated geo-hop action ("Measure" / "Mark correct" / "Mark incorrect"). A
    /// measurable ("pending") hop is enqueued with bypass semantics —
    /// including <see cref="HopTargetTrigger.OperatorMarkIncorrect"/>,
    /// which may re-probe a hop already marked incorrect because its measurement is incomplete, but
    /// never one "marked correct" (i.e. <see cref="AtlasHopRefinementStatusKind.GeoConfirmed"/>).
    /// Every other status is rejected with <c>ArgumentException</c> and no row is written — the
    /// caller (the ASP.NET route) surfaces this to the operator as 422, rather than creating a
    /// queued row the scheduler would immediately dismiss.
    /// All three triggers may still deliberately displace an in-flight task via a
    /// <c>geo_triangulation_operator_tiebreaker</c> evidence row.
    /// Returns the task id for this hop's active triage row.
    /// </summary>
    Task<Guid?> EnqueueOperatorMeasurementAsync(string hopIp, string requestedBy,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// maxParallel caps how many pending hop tasks run in this pass; the result is an int count.
    /// </summary>
    Task<int> TryExecutePendingHopTasksAsync(int maxParallel, CancellationToken cancellationToken = default);

    /// <summary>True when a queued/running hop row exists for this IP (startup must retry on conflict).</summary>
    Task<bool> HasOpenTriangulationTaskForTargetIpv4Async(string targetIpv4, CancellationToken cancellationToken = default);

    /// <summary>
    /// RIPE partition audit hook: enqueue at most one due <c>disk_base_reseed</c> retriangulation
    /// for an existing <c>traceroute_hop</c> row, bounded by <c>maxHopsPerPass</c>/<c>minGapSeconds</c>.
    /// Never touches coordinates. Returns false when not found / not a hop / already queued /
    /// throttled / an operator target wasn't validated.
    /// </summary>
    Task<bool> TryEnqueueHopRetriangulationForDiskAuditAsync(
        string hopIp,
        CancellationToken cancellationToken = default);

    /// <summary>One-time lifecycle sweep; never a permanent per-pass filter.</summary>
    Task<int> DismissHopGeoWorkForRegisteredCompleteEstimatesAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Hourly sweep: promote hops whose RIPE assignment + disk no longer supports carrying a
    /// <c>RIPE_ATLAS_VALUE</c> estimate, auditing and, when they have measurement history, restoring
    /// the persisted pairwise-disk estimate (otherwise requeueing a raw triangulation).
    /// </summary>
    Task<int> PromoteHopGeoRefinementAfterRipeCoordinateApplyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Release a used/abandoned hop geo row before a scan pass decides it is ready for
    /// world-wide display (last seen beyond <paramref name="staleAfter"/>), so intentional
    /// restart/release reclaims in-progress rows without manual database fixes.
    /// Returns false when the row is missing or not a traceroute hop.
    /// </summary>
    Task<bool> TryReleaseStaleHopGeoTaskAsync(
        string hopIp,
        TimeSpan staleAfter,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// RIPE sanity-failure recovery: queue a fresh operator-confirmation hop row (auto refinement
    /// had stopped, so the auditor could never revisit this disk holder). Never touches the
    /// existing estimate. Returns true when a new row was enqueued; false when an open task
    /// already exists or the IP is unknown/not public.
    /// </summary>
    Task<bool> EnqueueSanityRecoveryHopMeasurementAsync(
        string hopIp,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Used by `ProbeConsensusScan` Phase A to decide whether to Defer a fresh/manual
    /// POP triangulation: returns true only when a scheduler-owned target for this agent
    /// is still running or pending.
    /// </summary>
    Task<bool> HasOpenTriangulationTaskForAgentAsync(Guid agentId, CancellationToken cancellationToken = default);

    /// <summary>Synchronous compatibility wrapper for migration/startup; hot scheduler paths await the async wrappers above.</summary>
    bool TryExecuteNextPendingTask(CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => TryExecuteNextPendingTaskAsync(cancellationToken));

    /// <summary>Synchronous compatibility wrapper; the scan loop uses <see cref="TryAdvanceRunningTriangulationTaskAsync"/>.</summary>
    bool TryAdvanceRunningTriangulationTask(CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => TryAdvanceRunningTriangulationTaskAsync(cancellationToken));

    /// <summary>
    /// Blocks the calling thread until the async pass finishes, so it should not be used on hot
    /// scheduler paths.
    /// </summary>
    int TryAdvanceRunningHopTriangulationTasks(
        CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => TryAdvanceRunningHopTriangulationTasksAsync(
            cancellationToken));

    /// <summary>
    /// Forwards maxParallel unchanged, so the same parallel cap applies as in the async call.
    /// </summary>
    int TryExecutePendingHopTasks(int maxParallel, CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => TryExecutePendingHopTasksAsync(maxParallel, cancellationToken));

    /// <summary>
    /// Forwards batchSize unchanged; the result is the async call's int count.
    /// </summary>
    int EnqueueDuePendingHopMeasurements(int batchSize, CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => EnqueueDuePendingHopMeasurementsAsync(batchSize, cancellationToken));

    /// <summary>
    /// Returns nothing, so callers cannot tell how many scheduled tasks were enqueued.
    /// </summary>
    void EnqueueDueScheduledTriangulationTasks(int batchSize, CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => EnqueueDueScheduledTriangulationTasksAsync(batchSize, cancellationToken));

    /// <summary>
    /// Runs the hourly promotion sweep synchronously and returns its int result.
    /// </summary>
    int PromoteHopGeoRefinementAfterRipeCoordinateApply(CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => PromoteHopGeoRefinementAfterRipeCoordinateApplyAsync(cancellationToken));

    /// <summary>
    /// Meant for the one-time lifecycle sweep, not for calling on every pass.
    /// </summary>
    int DismissHopGeoWorkForRegisteredCompleteEstimates(CancellationToken cancellationToken = default) =>
        SyncOverAsync.Run(() => DismissHopGeoWorkForRegisteredCompleteEstimatesAsync(cancellationToken));
}
