/*
 * One unit of provider work under a sync apply: a single rrset value operation against one
 * provider, with its op type, state, attempt count, last error and timestamps.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class DNSZoneApplyOpEntity
{
    public Guid Id { get; set; }

    public Guid IdDNSSyncApply { get; set; }

    public DNSSyncApplyEntity? DNSSyncApply { get; set; }

    /// <summary>
    /// Stored alongside the sync-apply link with no navigation property of its own.
    /// </summary>
    public Guid IdDNSDomain { get; set; }

    public Guid IdDNSProvider { get; set; }

    public DNSProviderEntity? DNSProvider { get; set; }

    public string RrsetName { get; set; } = string.Empty;

    public string RrsetType { get; set; } = string.Empty;

    public string ValueContent { get; set; } = string.Empty;

    /// <summary>Validated <c>ttl</c> on the desired row when present; null when none was given.</summary>
    public int? TtlSeconds { get; set; }

    public DNSZoneApplyOpType OpType { get; set; }

    public DNSZoneApplyOpState State { get; set; }

    /// <summary>
    /// Starts at zero on new instances.
    /// </summary>
    public int AttemptCount { get; set; }

    public string? LastError { get; set; }

    public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Non-nullable, unlike CompletedAt, so every row carries an update time.
    /// </summary>
    public DateTime UpdatedAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    public DateTime? DeletedAt { get; set; }
}
