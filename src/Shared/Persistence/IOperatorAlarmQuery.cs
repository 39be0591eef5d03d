using System.Threading.Tasks;
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Shared.Persistence;

/// <summary>Read-only queries against the denormalised <c>operator_alarms</c> projection.</summary>
public interface IOperatorAlarmQuery
{
  /// <summary>
  /// Null filters are ignored; a search matches the resource label.
  /// </summary>
  Task<System.Collections.Generic.IReadOnlyList<OperatorAlarm>> ListAsync(
      string statusKind = null,
      string resourceType = null,
      string sourceKind = null,
      string alarmKind = null,
      string resourceLabelSearch = null,
      System.Threading.CancellationToken ct = default);

  /// <summary>
  /// Finds one alarm by id.
  /// </summary>
  Task<OperatorAlarm> FindByIdAsync(
      System.Guid alarmId,
      System.Threading.CancellationToken ct = default);

  /// <summary>
  /// Open alarms for one resource; sourceKind optionally narrows them.
  /// </summary>
  Task<System.Collections.Generic.IReadOnlyList<OperatorAlarm>> ListOpenByResourceAsync(
      string resourceType,
      System.Guid resourceId,
      string sourceKind = null,
      System.Threading.CancellationToken ct = default);

  /// <summary>Batch variant of <see cref="ListOpenByResourceAsync"/> for list decorators.</summary>
  Task<System.Collections.Generic.IReadOnlyDictionary<System.Guid, System.Collections.Generic.IReadOnlyList<OperatorAlarm>>> ListOpenByResourceIdsAsync(
      string resourceType,
      System.Collections.Generic.IReadOnlyCollection<System.Guid> resourceIds,
      string sourceKind,
      System.Threading.CancellationToken ct = default);

  /// <summary>
  /// Counts of open alarms, optionally limited to one source kind.
  /// </summary>
  Task<OperatorAlarmSummary> GetOpenSummaryAsync(
      string sourceKind = null,
      System.Threading.CancellationToken ct = default);

  /// <summary>
  /// Open-alarm counts by domain-level <c>source_kind</c> values (<c>domain_registration</c>, <c>domain_dnssec</c>) for overview chips.
  /// </summary>
  Task<DomainRegistrationAttentionSummary> GetDomainRegistrationAttentionSummaryAsync(
      System.Threading.CancellationToken ct = default);

  /// <summary>
  /// Distinct parent apex DNS names under domain-on-the-wire control that have at least one open
  /// domain-level operator alarm (<c>domain_registration</c> or <c>domain_dnssec</c> source rows),
  /// split by open <c>alarm_kind</c>: <c>drift</c> vs <c>resolution_error</c>.
  /// </summary>
  Task<DomainAttentionSummary> GetDomainAttentionSummaryAsync(
      System.Threading.CancellationToken ct = default);
}
