using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Configuration;

[JsonConverter(typeof(SyncApplyStateJsonConverter))]
public enum SyncApplyState
{
  /// <summary>
  /// The Committed values are states after the desired-state transaction; Failed and FailedOrphan
  /// cover attempts that did not complete it.
  /// </summary>
  Accepted = 0,

  CommittedNoRollout = 1,

  CommittedPendingRollout = 2,

  CommittedRolloutComplete = 3,

  CommittedRolloutPartial = 4,

  CommittedRolloutFailed = 5,

  /// <summary>
  /// Zone open / SOA precheck failed before the desired-state transaction — no commit recorded for this attempt.
  /// </summary>
  Failed = 6,

  /// <summary>
  /// Non-terminal: desired-state commit transaction did not complete (connection dropped mid-tx, or
  /// transport/transaction failure) — a commit may or may not partly exist; operator-visible orphan
  /// boundary once persistence is wired.
  /// </summary>
  FailedOrphan = 7,
}
