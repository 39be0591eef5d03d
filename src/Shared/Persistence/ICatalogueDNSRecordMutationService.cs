using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Shared.Persistence;

public interface ICatalogueDNSRecordMutationService
{
  /// <summary>
  /// Records are scoped by the zone DNS name.
  /// </summary>
  Task<IReadOnlyList<DNSRecordEntity>> ListAsync(string DNSName, CancellationToken ct = default);

  Task<DNSRecordEntity> FindAsync(string DNSName, Guid recordId, CancellationToken ct = default);

  /// <summary>
  /// An optional recordId lets a caller keep a known id, as in rollback restore.
  /// </summary>
  Task<DNSRecordEntity> AddAsync(string DNSName, CreateDNSRecordRequest request, Guid? recordId = null, CancellationToken ct = default);

  Task UpdateAsync(string DNSName, Guid recordId, UpdateDNSRecordRequest request, CancellationToken ct = default);

  /// <summary>
  /// Promotes an <see cref="DNSRecordOrigin.External"/> record to <see cref="DNSRecordOrigin.User"/> in catalogue only (no outbound driver apply).
  /// </summary>
  Task<DNSRecordEntity> PromoteExternalToUserManagedAsync(string DNSName, Guid recordId, CancellationToken ct = default);

  Task DeleteAsync(string DNSName, Guid recordId, CancellationToken ct = default);

  /// <summary>
  /// Upserts external-origin records for <paramref name="DNSName"/> / <paramref name="providerId"/> and tombstones any
  /// active external row not present in <paramref name="records"/> (replace-provider-upstream semantics).
  /// </summary>
  Task<bool> UpsertExternalAsync(string DNSName, Guid providerId, IReadOnlyList<DNSRecord> records, CancellationToken ct = default);

  /// <summary>
  /// Captures the pre-delete state as JSON for task rollback.
  /// </summary>
  Task<string> BuildDeleteRollbackPayloadJsonAsync(string DNSName, Guid recordId, CancellationToken ct = default);

  Task<string> BuildUpdateRollbackPayloadJsonAsync(string DNSName, Guid recordId, CancellationToken ct = default);

  /// <summary>
  /// Re-inserts the record described by the delete rollback payload.
  /// </summary>
  Task RestoreDeletedRecordFromRollbackJsonAsync(string previousStateJson, CancellationToken ct = default);

  /// <summary>
  /// Writes catalogue fields for task rollback: provider-driven rows use <see cref="DNSRecordSyncMetadata.RollbackUpdateReconciled"/>; other rows match
  /// <see cref="UpdateAsync"/> semantics including management KID tracking.
  /// </summary>
  Task ApplyRecordStateAsync(
    string DNSName,
    Guid recordId,
    string name,
    string recordType,
    string content,
    int? priority,
    int? ttlSeconds,
    DNSRecordOrigin origin,
    Guid? sourceProviderId,
    CancellationToken ct = default);

  /// <summary>
  /// Sets the sync status of the zone and provider pair; the time marks a finished attempt.
  /// </summary>
  Task SetExternalZoneSyncStatusAsync(
    string DNSName,
    Guid providerId,
    DNSProviderSyncStatus status,
    DateTime? lastSyncAttemptCompletedAtUtc = null,
    CancellationToken ct = default);
}
