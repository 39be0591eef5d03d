/*
 * One audit row per operator operation. It records the requester, operation type, target, outcome,
 * optional failure reason, JSON request and response summaries, correlation id and times, with an
 * optional link to a sync apply.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class OperatorAuditLogEntity
{
    public Guid Id { get; set; }

    public string RequestedByUserId { get; set; } = string.Empty;

    public string OperationType { get; set; } = string.Empty;

    public string TargetResourceType { get; set; } = string.Empty;

    /// <summary>
    /// A string rather than a Guid, so targets with any identifier format fit.
    /// </summary>
    public string TargetResourceId { get; set; } = string.Empty;

    public string? TargetResourceLabel { get; set; }

    /// <summary>Outcome vocabulary (<c>success</c>, <c>failed</c>, ...).</summary>
    public string Outcome { get; set; } = string.Empty;

    public string? FailureReason { get; set; }

    public string? RequestSummaryJson { get; set; }

    public string? ResponseSummaryJson { get; set; }

    public string? CorrelationId { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Non-nullable, so an unset value is DateTime.MinValue rather than null.
    /// </summary>
    public DateTime CompletedAt { get; set; }

    /// <summary>Optional sync-apply join target.</summary>
    public Guid? IdDNSSyncApply { get; set; }

    public DNSSyncApplyEntity? DNSSyncApply { get; set; }

    public DateTime? DeletedAt { get; set; }
}
