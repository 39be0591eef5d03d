using AlreLio.Api.Auth;
using AlreLio.Data;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Data.Persistence.Dns;

/// <summary>
/// Reusable entry point for persisting an operator audit row inside the same context as the mutation it describes.
/// The row is only added; committing it is left to the caller.
/// </summary>
public sealed class OperatorAuditLogger : IOperatorAuditLogger
{
    /// <summary>
    /// Adds the audit row to the caller's context without saving, so it is committed or discarded
    /// together with the mutation it describes. Timestamps are stored as given and are expected in
    /// UTC.
    /// </summary>
    public void AddRecord(
        AlreLioDbContext db,
        ManagementPrincipal principal,
        string operationType,
        AuditTarget target,
        string outcome,
        DateTime createdAtUtc,
        DateTime completedAtUtc,
        string requestSummaryJson,
        string responseSummaryJson,
        string? failureReason = null,
        Guid? linkedApplyId = null,
        string? correlationId = null)
    {
        // A fresh Id is generated on every call, so calling twice records two separate rows.
        db.OperatorAuditLogs.Add(new OperatorAuditLogEntity
        {
            Id = Guid.NewGuid(),
            RequestedByUserId = principal.UserId,
            CorrelationId = correlationId,
            CreatedAt = createdAtUtc,
            CompletedAt = completedAtUtc,
            OperationType = operationType,
            TargetResourceType = target.ResourceType,
            TargetResourceId = target.ResourceId,
            TargetResourceLabel = target.Label,
            Outcome = outcome,
            FailureReason = failureReason,
            RequestSummaryJson = requestSummaryJson,
            ResponseSummaryJson = responseSummaryJson,
            IdDNSSyncApply = linkedApplyId,
        });
    }
}

/// <summary>
/// Normalized operator-audit target identity used to capture who/what an operation touched.
/// </summary>
public readonly record struct AuditTarget(string ResourceType, string ResourceId, string Label);
