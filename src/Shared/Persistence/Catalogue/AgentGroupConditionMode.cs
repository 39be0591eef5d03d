namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>How a dynamic group combines its conditions; stored as and / or.</summary>
public enum AgentGroupConditionMode
{
    And = 0,
    Or = 1,
}
