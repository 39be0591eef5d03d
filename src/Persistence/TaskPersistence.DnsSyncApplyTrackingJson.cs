namespace AlreLio.Persistence;

/// <summary>ResultPayload JSON shape for the accepted sync-apply tracking tick.</summary>
public sealed record DNSSyncApplyTrackingAcceptedPayload(
    string IdDNSSyncApply,
    string DNSName,
    string SnapshotId,
    string? IdLinkedAlreLioTask,
    string? Phase);
