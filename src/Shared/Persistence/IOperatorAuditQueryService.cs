/*
 * Read-only audit contract: a filtered, paged list, and a single entry fetched by its Guid.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence;

/// <summary>
/// Read-only operator access to <c>audit_log</c> for the Management API / UI.
/// </summary>
public interface IOperatorAuditQueryService
{
  /// <summary>
  /// Filters on operation, target, requester, outcome and an optional time range; paging takes a
  /// page size and a string page token.
  /// </summary>
  Task<AuditListPageResponse> ListAsync(
      string operationType,
      string targetResourceType,
      string targetResourceId,
      string requestedByUserId,
      string outcome,
      System.Nullable<System.DateTime> from,
      System.Nullable<System.DateTime> to,
      int pageSize,
      string pageToken,
      CancellationToken ct = default);

  Task<AuditDetailResponse> GetAsync(
      Guid auditId,
      CancellationToken ct = default);
}
