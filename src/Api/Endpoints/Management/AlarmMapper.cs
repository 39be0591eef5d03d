/*
 * Converts persisted operator alarms and open-alarm summaries into the API response records
 * returned by the alarm list, lookup and summary routes.
 */
using AlreLio.Data.Persistence;
using AlreLio.Shared.Persistence;
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Api.Endpoints.Management;

internal static class AlarmMapper
{
    /// <summary>
    /// Copies the alarm's fields and appends a flag from OperatorAlarmPolicies telling whether its
    /// source and alarm kind allow an operator to resolve it.
    /// </summary>
    public static OperatorAlarmResponse ToResponse(OperatorAlarm alarm) => new(
        alarm.Id,
        alarm.ResourceType,
        alarm.ResourceId,
        alarm.ResourceLabel,
        alarm.AlarmKind,
        alarm.SourceKind,
        alarm.StatusKind,
        alarm.Severity,
        alarm.OpenedAtUtc,
        alarm.ResolvedAtUtc,
        alarm.ResolvedByUserId,
        OperatorAlarmPolicies.AllowsOperatorResolve(alarm.SourceKind, alarm.AlarmKind));

    /// <summary>
    /// The seven counters are passed positionally, so their order here must match the response
    /// record's constructor.
    /// </summary>
    public static OperatorAlarmSummaryResponse ToSummaryResponse(OperatorAlarmSummary summary) => new(
        summary.TotalOpen,
        summary.ExpiringSoon,
        summary.Expired,
        summary.TransferLockOff,
        summary.LookupFailed,
        summary.ContactsChanged,
        summary.RegistrationIncomplete);
}
