/*
 * Read-side records for operator alarms: per-kind open counts, one alarm with its open and
 * resolution data, and the outcome of one sync apply.
 */
namespace AlreLio.Shared.Persistence;

public sealed record OperatorAlarmSummary(
    int TotalOpen,
    int ExpiringSoon,
    int Expired,
    int TransferLockOff,
    int LookupFailed,
    int ContactsChanged,
    int RegistrationIncomplete);

/// <summary>
/// ResolvedAtUtc and ResolvedByUserId are nullable, so an alarm can carry no resolution data at
/// all.
/// </summary>
public sealed record OperatorAlarm(
    Guid Id,
    string ResourceType,
    Guid ResourceId,
    string ResourceLabel,
    string AlarmKind,
    string SourceKind,
    string StatusKind,
    int Severity,
    DateTime OpenedAtUtc,
    DateTime? ResolvedAtUtc,
    string? ResolvedByUserId);

/// <summary>
/// FailureReason is nullable, so an apply can be recorded without failure text.
/// </summary>
public sealed record SyncApplyAuditDetailDto(
    Guid ApplyId,
    string State,
    string SnapshotId,
    int DecisionCountApplied,
    int ProviderOpCount,
    string? FailureReason);
