namespace AlreLio.DNS.Sync;

/// <summary>
/// Fans out a <c>DNSRecordChangeApplied</c> audit event per terminal-state transition observed by
/// the orchestrator. The implementation goes straight to <c>ISyncLifecycleAuditPublisher</c> via
/// <see cref="SyncApplyMapper"/>; there is no in-process bus.
/// </summary>
public interface ISyncApplyAuditPublisher
{
    /// <summary>
    /// Each method takes only the apply id, so the published event is built from whatever state the
    /// apply holds when it is called.
    /// </summary>
    Task PublishCommitSucceededAsync(Guid applyId, CancellationToken ct = default);
    /// <summary>
    /// The failure reason travels with the event here because a failed commit carries it separately
    /// from the apply's stored state.
    /// </summary>
    Task PublishCommitFailedAsync(Guid applyId, string failureReason, CancellationToken ct = default);
    Task PublishRolloutTerminalAsync(Guid applyId, CancellationToken ct = default);
    Task PublishOrphanAsync(Guid applyId, CancellationToken ct = default);
}
