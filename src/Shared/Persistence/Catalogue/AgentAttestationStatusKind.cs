namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Result of an agent's identity attestation; stored as unknown, not_required, passed or failed.</summary>
public enum AgentAttestationStatusKind
{
    Unknown = 0,
    NotRequired = 1,
    Passed = 2,
    Failed = 3,
}
