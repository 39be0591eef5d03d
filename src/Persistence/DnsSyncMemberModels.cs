using System;

namespace AlreLio.Persistence
{
    /// <summary>
    /// Tracking commit payload of a DNS sync apply run.
    /// </summary>
    public sealed record DNSSyncApplyTrackingCommitPayload(
        string IdDNSSyncApply,
        string DNSName,
        string SnapshotId,
        string SyncApplyState,
        int DecisionCountApplied,
        int ProviderOpCount,
        string IdLinkedAlreLioTask,
        string Phase);

    /// <summary>
    /// Pre-image state (before mutation) of a DNS record as stored in the database.
    /// </summary>
    public sealed record DNSSyncPreImageDbRecordState(
        System.Guid RecordId,
        string Name,
        string RecordType,
        string Content,
        System.Nullable<int> TtlSeconds,
        System.Nullable<int> Priority = null);

    /// <summary>
    /// Pre-image state (before mutation) of a DNS record as observed in the zone.
    /// </summary>
    public sealed record DNSSyncPreImageObservedState(
        string Content,
        System.Nullable<int> TtlSeconds,
        System.Nullable<int> Priority = null);

    /// <summary>
    /// TTL observed before a zone apply operation.
    /// </summary>
    public sealed record DNSZoneApplyObservedPre(
        System.Nullable<int> TtlSeconds);

    /// <summary>
    /// Payload of a scheduled AXFR poll task.
    /// </summary>
    public sealed record DNSAxfrPollTaskPayload(
        string DNSName,
        System.Guid ProviderId,
        string ProviderType,
        string ProviderName,
        string ServerAddress,
        int IntervalSeconds,
        int RecordsCount,
        System.DateTime CompletedAtUtc);
}
