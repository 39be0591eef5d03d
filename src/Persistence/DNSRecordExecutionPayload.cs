using AlreLio.Shared.Acme;

namespace AlreLio.Persistence;

/// <summary>
/// Payload stored on <c>domain_tasks</c> for bulk DNS draft commit (<see cref="Shared.Domains.DNSDomainRow.TaskTypeDnsBulkRecordCommit"/>).
/// </summary>
public sealed class DNSRecordExecutionPayload
{
    public string DnsZoneName { get; set; } = string.Empty;

    public List<DNSRecordCommitPlanItem> Plan { get; set; } = new();

    public DNSRecordExecutionProgress Progress { get; set; } = new();

    /// <summary>Cursor: index of the next plan item to process (or 0 if none).</summary>
    public int AppliedOperationIndex { get; set; }

    /// <summary>
    /// Rollback entries for the operations applied so far.
    /// </summary>
    public List<DNSRecordRollbackDto> RollbackLog { get; set; } = new();

    /// <summary>
    /// Stays false until the plan has been applied, which separates a finished commit from one
    /// still in progress.
    /// </summary>
    public bool WasApplied { get; set; }
}
