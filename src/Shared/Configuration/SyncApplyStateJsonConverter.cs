/*
 * Converts the sync apply state enum to and from snake_case JSON strings. Reading trims,
 * lowercases and also accepts each multi-word state with its underscores removed, while writing
 * always uses the snake_case token. Blank input reads as Accepted, and any other unrecognised
 * token throws JsonException listing the allowed values.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

/// <summary>JSON string ↔ <see cref="SyncApplyState"/> (<c>snake_case</c> tokens).</summary>
public sealed class SyncApplyStateJsonConverter : JsonConverter<SyncApplyState>
{
    public override SyncApplyState Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var raw = reader.GetString();
        // JSON null or whitespace yields Accepted, the same state that Write uses as its fallback.
        if (string.IsNullOrWhiteSpace(raw))
            return SyncApplyState.Accepted;

        var normalized = raw.Trim().ToLowerInvariant();
        // For example, " Committed_Rollout_Partial " trims and lowercases to
        // "committed_rollout_partial" and gives CommittedRolloutPartial; "CommittedRolloutPartial"
        // lowercases to the squashed alias and gives the same value.
        return normalized switch
        {
            "accepted"                     => SyncApplyState.Accepted,
            "committed_no_rollout"         or "committednorollout" => SyncApplyState.CommittedNoRollout,
            "committed_pending_rollout"    or "committedpendingrollout" => SyncApplyState.CommittedPendingRollout,
            "committed_rollout_complete"   or "committedrolloutcomplete" => SyncApplyState.CommittedRolloutComplete,
            "committed_rollout_partial"    or "committedrolloutpartial" => SyncApplyState.CommittedRolloutPartial,
            "committed_rollout_failed"     or "committedrolloutfailed" => SyncApplyState.CommittedRolloutFailed,
            "failed"                       => SyncApplyState.Failed,
            "failed_orphan"                or "failedorphan" => SyncApplyState.FailedOrphan,
            _ => throw new JsonException(
                "state must be accepted, committed_no_rollout, committed_pending_rollout, committed_rollout_complete, committed_rollout_partial, committed_rollout_failed, failed, or failed_orphan."),
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        SyncApplyState value,
        JsonSerializerOptions options)
        => writer.WriteStringValue(value switch
        {
            SyncApplyState.CommittedNoRollout         => "committed_no_rollout",
            SyncApplyState.CommittedPendingRollout    => "committed_pending_rollout",
            SyncApplyState.CommittedRolloutComplete   => "committed_rollout_complete",
            SyncApplyState.CommittedRolloutPartial    => "committed_rollout_partial",
            SyncApplyState.CommittedRolloutFailed     => "committed_rollout_failed",
            SyncApplyState.Failed                     => "failed",
            SyncApplyState.FailedOrphan               => "failed_orphan",
            _                                         => "accepted",
        });
}
