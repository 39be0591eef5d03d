/*
 * Records one operational issue for an agent as a free-text kind and summary, with its last update
 * time.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AgentOperationalIssueEntity
{
    public Guid Id { get; set; }
    public Guid IdAgent { get; set; }
    public string IssueKind { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
    public AgentEntity Agent { get; set; } = null!;
}
