namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Manual groups list their agents; dynamic groups are filled from conditions. Stored as manual / dynamic.</summary>
public enum AgentGroupKind
{
    Manual = 0,
    Dynamic = 1,
}
