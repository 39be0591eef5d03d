/*
 * Serializes the JSON result payloads for three tracking ticks of a DNS sync apply: acceptance,
 * after commit, and terminal rollout. Each uses the type metadata from DNSJsonContext. GUIDs are
 * written as hyphenated "D" strings, and a null linked task id becomes a null field. Every payload
 * carries a lower-case phase label. AfterCommit and TerminalRollout share one commit payload shape
 * and differ only in how that phase is chosen from the sync state.
 */
using System;
using System.Text.Json;
using AlreLio.Persistence;
using AlreLio.Shared.Configuration;

namespace AlreLio.Persistence;

/// <summary>Builds the JSON result payloads for sync-apply tracking ticks.</summary>
internal static class DNSSyncApplyTrackingPayloadBuilder
{
    /// <summary>
    /// The phase is fixed to "accepted", and this payload carries no sync state or counts.
    /// </summary>
    internal static string Accepted(Guid applyId, string DNSName, string snapshotId, Guid? linkedAlreLioTaskId) =>
        JsonSerializer.Serialize(new DNSSyncApplyTrackingAcceptedPayload(
            applyId.ToString("D"),
            DNSName,
            snapshotId,
            linkedAlreLioTaskId?.ToString("D"),
            Phase: "accepted"), DNSJsonContext.Default.DNSSyncApplyTrackingAcceptedPayload);

    internal static string AfterCommit(
        Guid applyId,
        string DNSName,
        string snapshotId,
        SyncApplyState syncState,
        int decisionCountApplied,
        int providerOpCount,
        Guid? linkedAlreLioTaskId)
    {
        string phase;
        // Any state other than these two falls through to "committed", so for example
        // CommittedRolloutComplete is reported here as "committed".
        if (syncState == SyncApplyState.CommittedNoRollout) phase = "committed_no_rollout";
        else if (syncState == SyncApplyState.CommittedPendingRollout) phase = "committed_pending_rollout";
        else phase = "committed";

        // The sync state field holds the enum member name from ToString, kept separate from the
        // snake_case phase label.
        return JsonSerializer.Serialize(new DNSSyncApplyTrackingCommitPayload(
            applyId.ToString("D"),
            DNSName,
            snapshotId,
            syncState.ToString(),
            decisionCountApplied,
            providerOpCount,
            linkedAlreLioTaskId?.ToString("D"),
            phase), DNSJsonContext.Default.DNSSyncApplyTrackingCommitPayload);
    }

    internal static string TerminalRollout(
        Guid applyId,
        string DNSName,
        string snapshotId,
        SyncApplyState syncState,
        int decisionCountApplied,
        int providerOpCount,
        Guid? linkedAlreLioTaskId)
    {
        // States without a rollout mapping fall back to "rollout_terminal", so the phase is never
        // null.
        string phase = syncState switch
        {
            SyncApplyState.CommittedRolloutComplete => "rollout_complete",
            SyncApplyState.CommittedRolloutPartial => "rollout_partial",
            SyncApplyState.CommittedRolloutFailed => "rollout_failed",
            _ => "rollout_terminal",
        };

        return JsonSerializer.Serialize(new DNSSyncApplyTrackingCommitPayload(
            applyId.ToString("D"),
            DNSName,
            snapshotId,
            syncState.ToString(),
            decisionCountApplied,
            providerOpCount,
            linkedAlreLioTaskId?.ToString("D"),
            phase), DNSJsonContext.Default.DNSSyncApplyTrackingCommitPayload);
    }
}
