/*
 * Response records for operator alarms: a summary of open counts by category, and one alarm with
 * its resource, kind, severity, open and resolve details, and whether operators may resolve it.
 */
namespace AlreLio.Api.Endpoints.Management;

public sealed record OperatorAlarmSummaryResponse(
    int TotalOpen,
    int ExpiringSoon,
    int Expired,
    int TransferLockOff,
    int LookupFailed,
    int ContactsChanged,
    int RegistrationIncomplete);

public sealed record OperatorAlarmResponse(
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
    string? ResolvedByUserId,
    bool AllowsOperatorResolve);
