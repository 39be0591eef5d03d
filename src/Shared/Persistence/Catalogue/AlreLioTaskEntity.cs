/*
 * Catalogue row for one queued task, holding its type, requester, JSON payload, status,
 * timestamps, error text and correlation id.
 */
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AlreLioTaskEntity
{
    public Guid Id { get; set; }
    public string TaskType { get; set; } = string.Empty;
    public string RequestedBy { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public AlreLioTaskStatus Status { get; set; }
    public string? PreviousStateJson { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? StartedAt { get; set; }
    /// <summary>
    /// A null value means the task is due at once; AlreLioTaskExecutionScheduling filters on it and
    /// sets it.
    /// </summary>
    public DateTime? ExecuteAfterUtc { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? ErrorMessage { get; set; }
    public string? CorrelationId { get; set; }
}
