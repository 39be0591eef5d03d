/*
 * Counts of rows removed by one retention cycle across tasks, audit logs and DNS apply records;
 * AnyPurged is true when any count is positive.
 */
namespace AlreLio.Shared.Persistence;

public sealed record TaskRetentionCycleResult(
    int TasksPurged,
    int OperatorAuditLogsHardDeleted,
    int DNSZoneApplyOpsHardDeleted,
    int DNSSyncAppliesHardDeleted,
    int DNSSyncApplyDecisionsHardDeleted)
{
    public bool AnyPurged =>
        TasksPurged > 0
        || OperatorAuditLogsHardDeleted > 0
        || DNSZoneApplyOpsHardDeleted > 0
        || DNSSyncAppliesHardDeleted > 0
        || DNSSyncApplyDecisionsHardDeleted > 0;
}
