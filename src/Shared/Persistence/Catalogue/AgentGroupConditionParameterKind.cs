namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>
/// Agent field a group condition tests; stored as Agent.Name, Agent.Hostname, Agent.OS or
/// Agent.OS.Kernel (see <see cref="AgentGroupConditionParameterKindExtensions"/>).
/// </summary>
public enum AgentGroupConditionParameterKind
{
    AgentName = 0,
    AgentHostname = 1,
    AgentOS = 2,
    AgentOSKernel = 3,
}
