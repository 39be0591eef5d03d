namespace AlreLio.Persistence;

/// <summary>
/// Minimal digest of an apply-commit invocation suitable for <c>audit_events</c>.
/// </summary>
public sealed record SyncApplyCommitRequestSummary(
    string ActionType,
    string SnapshotId,
    int DecisionCount);

/// <summary>
/// Minimal outcome digest of an apply-commit call.
/// </summary>
/// <param name="ApplyState">Lifecycle state returned to the caller (for example <c>executing</c> or <c>completed</c>).</param>
/// <param name="AppliedCount">Applied decision count the API returned.</param>
/// <param name="ProviderOps">Count of upstream operations acknowledged as succeeded.</param>
public sealed record SyncApplyCommitResponseSummary(
    string ApplyState,
    int AppliedCount,
    int ProviderOps);

/// <summary>
/// Digest of a failed apply-commit invocation; the failure text travels separately, sanitized.
/// </summary>
public sealed record SyncApplyCommitFailedRequestSummary(
    string ActionType,
    string SnapshotId);

/// <summary>
/// Aggregate outcome of the provider rollout of one apply.
/// </summary>
public sealed record SyncApplyRolloutSummary(
    string OutcomeState,
    int ProviderOps);

/// <summary>
/// Digest of an apply ticket left in the accepted state past the janitor threshold.
/// </summary>
public sealed record SyncApplyOrphanRequestSummary(
    string ActionType,
    string SnapshotId);
