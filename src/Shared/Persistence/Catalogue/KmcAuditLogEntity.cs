/*
 * Records who asked (RequestingService, TenantId), what was done (Operation, TargetObject) and the
 * outcome (AuthorizationResult) as non-null text that defaults to empty; only CorrelationId may be
 * null.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Append-only audit row of a key management core operation (table <c>kmc_audit_log</c>).</summary>
public sealed class KmcAuditLogEntity
{
    public Guid Id { get; set; }

    public DateTimeOffset TimestampUtc { get; set; }

    public string RequestingService { get; set; } = string.Empty;

    public string TenantId { get; set; } = string.Empty;

    public string Operation { get; set; } = string.Empty;

    public string TargetObject { get; set; } = string.Empty;

    public string AuthorizationResult { get; set; } = string.Empty;

    public string? CorrelationId { get; set; }
}
