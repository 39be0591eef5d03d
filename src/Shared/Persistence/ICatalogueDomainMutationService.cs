/*
 * Async catalogue contract for domain rows keyed by DNS name: create, update and delete, plus
 * rollback support through JSON snapshots.
 */
using System.Threading.Tasks;

using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Shared.Persistence;

public interface ICatalogueDomainMutationService
{
  Task CreateAsync(CreateDomainRequest request, System.Threading.CancellationToken ct = default);

  Task UpdateAsync(string DNSName, UpdateDomainRequest request, System.Threading.CancellationToken ct = default);

  Task DeleteAsync(string DNSName, System.Threading.CancellationToken ct = default);

  /// <summary>
  /// JSON shape for operator DNS task rollback: authoritative <c>domains</c> row and deprecated mirror columns.
  /// </summary>
  Task<string> BuildDeleteRollbackPayloadJsonAsync(string DNSName, System.Threading.CancellationToken ct = default);

  /// <summary>
  /// Update counterpart of the delete rollback snapshot above.
  /// </summary>
  Task<string> BuildUpdateRollbackPayloadJsonAsync(string DNSName, System.Threading.CancellationToken ct = default);

  /// <summary>
  /// Takes a previous-state JSON string, such as a rollback payload, and restores the domain row
  /// from it.
  /// </summary>
  Task RestoreDomainRowFromRollbackJsonAsync(string previousStateJson, System.Threading.CancellationToken ct = default);
}
