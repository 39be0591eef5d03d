/*
 * Carries input for reconciling a resource's open operator alarms: the resource's identity, its
 * source, and the alarm kinds and severities wanted open.
 */
namespace AlreLio.Shared.Persistence;

public sealed record OperatorAlarmDesired(string AlarmKind, int Severity);

public sealed record OperatorAlarmReconcileRequest(
    string ResourceType,
    Guid ResourceId,
    string ResourceLabel,
    string SourceKind,
    IReadOnlyList<OperatorAlarmDesired> DesiredOpenAlarms);

/// <summary>
/// Derives from InvalidOperationException, so handlers catching that base type also catch it.
/// </summary>
public sealed class OperatorAlarmResolveConflictException : InvalidOperationException
{
    public OperatorAlarmResolveConflictException(string message)
        : base(message)
    {
    }
}
