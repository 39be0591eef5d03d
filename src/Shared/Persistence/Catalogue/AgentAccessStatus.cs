using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>Whether an agent may still call the agent API; stored as active or revoked.</summary>
[JsonConverter(typeof(AgentAccessStatusJsonConverter))]
public enum AgentAccessStatus
{
    Active = 0,
    Revoked = 1,
}
