namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Indexed alarm mirror for top-surface posture.</summary>
public sealed class OperatorAlarmEntity
{
    public Guid Id { get; set; }

    /// <summary>Resource kind for the alarm resource edge (e.g. <c>managed_certificate</c> or <c>dns_provider</c>).</summary>
    public string ResourceType { get; set; } = string.Empty;

    /// <summary>UUID identifying the resource referenced by <see cref="ResourceType"/>.</summary>
    public Guid ResourceId { get; set; }

    public string ResourceLabel { get; set; } = string.Empty;

    public string AlarmKind { get; set; } = string.Empty;

    /// <summary>
    /// Severity is a plain integer; its scale is set by the code that raises alarms.
    /// </summary>
    public int Severity { get; set; }

    /// <summary>Derivation source (e.g. <c>posture_refresh</c>).</summary>
    public string SourceKind { get; set; } = string.Empty;

    /// <summary>
    /// New alarms start "open"; ResolvedAtUtc and ResolvedByUserId are filled on resolution.
    /// </summary>
    public string StatusKind { get; set; } = "open";

    public DateTime OpenedAtUtc { get; set; }

    public DateTime? ResolvedAtUtc { get; set; }

    public string? ResolvedByUserId { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? DeletedAt { get; set; }
}
