/*
 * Holds the nullable hostname, operating system and kernel strings recorded for one agent, linked
 * by IdAgent.
 */
namespace AlreLio.Shared.Persistence.Catalogue;

public sealed class AgentObservationEntity
{
    public Guid Id { get; set; }
    public Guid IdAgent { get; set; }
    public string? Hostname { get; set; }
    public string? OS { get; set; }
    public string? OSKernel { get; set; }
    public AgentEntity Agent { get; set; } = null!;
}
