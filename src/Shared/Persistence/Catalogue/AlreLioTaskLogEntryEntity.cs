namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>One line of a task's log, ordered by a per-task sequence (table <c>alrelio_task_log_entry</c>).</summary>
public sealed class AlreLioTaskLogEntryEntity
{
    public Guid Id { get; set; }

    public Guid IdAlreLioTask { get; set; }

    public AlreLioTaskEntity? AlreLioTask { get; set; }

    public int Sequence { get; set; }

    public string Kind { get; set; } = string.Empty;

    public string Text { get; set; } = string.Empty;

    public DateTime CreatedAtUtc { get; set; }
}
