using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Durable sync-apply lifecycle with optional per-decision provider progression.
/// </summary>
public sealed class DNSSyncApplyEntity
{
    public Guid Id { get; set; }

    public Guid IdDNSDomain { get; set; }

    public DNSDomainEntity? DNSDomain { get; set; }

    public string RequestedByUserId { get; set; } = string.Empty;

    public string? CorrelationId { get; set; }

    /// <summary>Sync-diff snapshot mirrored as text for JSON binding in persistence.</summary>
    public string SnapshotId { get; set; } = string.Empty;

    /// <summary>
    /// DecisionCountApplied counts toward DecisionCountRequested as decisions are applied.
    /// </summary>
    public int DecisionCountRequested { get; set; }

    public int DecisionCountApplied { get; set; }

    /// <summary>Fan-out total computed at queue time; progress polls and admin listings must not re-query <see cref="ZoneApplyOps"/>.</summary>
    public int ProviderOpCount { get; set; }

    /// <summary>Linked catalogue task (host-managed), join to <see cref="OperatorAuditLogEntity"/> via correlation.</summary>
    public Guid? IdLinkedAlreLioTask { get; set; }

    public AlreLioTaskEntity? LinkedAlreLioTask { get; set; }

    /// <summary>Tracking <see cref="AlreLioTaskEntity"/> with type <see cref="AlreLioTaskTypes.DNSSyncApply"/>.</summary>
    public Guid? IdTrackingAlreLioTask { get; set; }

    public AlreLioTaskEntity? TrackingAlreLioTask { get; set; }

    /// <summary>Prior apply in chained apply-with-repeat workflows.</summary>
    public Guid? IdPredecessorDNSSyncApply { get; set; }

    /// <summary>
    /// ApplyStartedAt, ApplyCommittedAt and CompletedAt record the lifecycle steps behind State;
    /// each stays null until its step is reached.
    /// </summary>
    public SyncApplyState State { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? ApplyStartedAt { get; set; }

    public DateTime? ApplyCommittedAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    /// <summary>
    /// Set when the apply ends in failure.
    /// </summary>
    public string? FailureReason { get; set; }

    public List<DNSSyncApplyDecisionEntity> Decisions { get; set; } = new();

    public List<DNSZoneApplyOpEntity> ZoneApplyOps { get; set; } = new();

    /// <summary>
    /// Soft-delete marker; null on active rows.
    /// </summary>
    public DateTime? DeletedAt { get; set; }
}
