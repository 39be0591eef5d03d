namespace AlreLio.Persistence;

/// <summary>
/// Minimal digest of an apply-commit invocation suitable for <c>audit_events</c>.
/// </summary>
public sealed record SyncApplyCommitRequestSummary(
    string Phase,
    string SnapshotId,
    int DecisionCountRequested);

/// <summary>
/// Minimal outcome digest of an apply-commit call.
/// </summary>
/// <param name="State">Lifecycle state returned to the caller (for example <c>executing</c> or <c>completed</c>).</param>
/// <param name="DecisionCountApplied">Applied decision count the API returned.</param>
/// <param name="ProviderOpCount">Count of upstream operations acknowledged as succeeded.</param>
public sealed record SyncApplyCommitResponseSummary(
    string State,
    int DecisionCountApplied,
    int ProviderOpCount);
