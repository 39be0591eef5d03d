/*
 * Async write contract for operator alarms: reconcile from a request, resolve one alarm on an
 * operator's behalf, and soft-delete a resource's open alarms.
 */
using System.Threading.Tasks;

namespace AlreLio.Shared.Persistence;

/// <summary>Writes to the denormalised <c>operator_alarms</c> projection.</summary>
public interface IOperatorAlarmMutationService
{
  Task ReconcileAsync(
      OperatorAlarmReconcileRequest request,
      System.Threading.CancellationToken ct = default);

  /// <summary>
  /// Takes the resolving user's id alongside the alarm id.
  /// </summary>
  Task ResolveByOperatorAsync(
      System.Guid alarmId,
      string resolvedByUserId,
      System.Threading.CancellationToken ct = default);

  Task SoftDeleteOpenAlarmsForResourceAsync(
      string resourceType,
      System.Guid resourceId,
      System.Threading.CancellationToken ct = default);
}
