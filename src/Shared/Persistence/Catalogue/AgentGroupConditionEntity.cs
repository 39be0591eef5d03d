/*
 * Holds one condition of an agent group as two plain strings, a Parameter and a Regex pattern,
 * plus creation and optional deletion timestamps.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AgentGroupConditionEntity
{
    public Guid Id { get; set; }
    public Guid IdAgentGroup { get; set; }
    public string Parameter { get; set; } = string.Empty;
    public string Regex { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public AgentGroupEntity AgentGroup { get; set; } = null!;
    public DateTime? DeletedAt { get; set; }
}
