/*
 * Links one agent to one agent group as a membership row. It records the member's SourceKind, its
 * creation time and a nullable DeletedAt.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AgentGroupAgentEntity
{
    public Guid Id { get; set; }
    public Guid IdAgentGroup { get; set; }
    public Guid IdAgent { get; set; }
    public AgentGroupMemberSourceKind SourceKind { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public AgentGroupEntity AgentGroup { get; set; } = null!;
    public AgentEntity Agent { get; set; } = null!;
    public DateTime? DeletedAt { get; set; }
}
