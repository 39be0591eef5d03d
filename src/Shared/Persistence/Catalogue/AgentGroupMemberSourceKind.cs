namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Why an agent is in a group; stored as manual / dynamic.</summary>
public enum AgentGroupMemberSourceKind
{
    Manual = 0,
    Dynamic = 1,
}
