namespace AlreLio.Shared.Persistence;

/// <summary>One row in the cursor-paginated audit history list.</summary>
/// <param name="RequestedByUserId">
/// Identity of the caller that initiated the audited operation.
/// </param>
/// <param name="IdDNSSyncApply">
/// The joined <c>DNSSyncApply.Id</c>, or null when the row has none.
/// </param>
/// <param name="SyncRollout">
/// JSON document describing the joined sync rollout metadata, or null when there is none.
/// Stored as <c>object</c> so the persistence layer does not pin a shape.
/// </param>
public sealed record AuditListItemResponse(
    Guid Id,
    string OperationType,
    string TargetResourceType,
    string? TargetResourceId,
    string? TargetResourceLabel,
    string RequestedByUserId,
    string? CorrelationId,
    DateTime CreatedAt,
    DateTime CompletedAt,
    string Outcome,
    string? FailureReason,
    Guid? IdDNSSyncApply,
    object? SyncRollout);

/// <summary>Cursor-paginated audit list page.</summary>
/// <param name="Items">Audit rows on this page.</param>
/// <param name="NextPageToken">
/// Token to request the next page, or null when no rows remain.
/// </param>
public sealed record AuditListPageResponse(
    IReadOnlyList<AuditListItemResponse> Items,
    string? NextPageToken);

/// <summary>Full audit row for the detail view.</summary>
/// <param name="LinkedSyncApply">
/// The linked sync apply when one is resolved; otherwise null.
/// </param>
public sealed record AuditDetailResponse(
    Guid Id,
    string RequestedByUserId,
    string? CorrelationId,
    DateTime CreatedAt,
    DateTime CompletedAt,
    string OperationType,
    string TargetResourceType,
    string? TargetResourceId,
    string? TargetResourceLabel,
    string Outcome,
    string? FailureReason,
    string? RequestSummaryJson,
    string? ResponseSummaryJson,
    Guid? IdDNSSyncApply,
    SyncApplyAuditDetailDto? LinkedSyncApply);
