using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Catalogue;

/// <summary>How an agent keeps its identity key; stored as tpm_backed or software_sealed.</summary>
[JsonConverter(typeof(AgentIdentityCustodyProfileKindJsonConverter))]
public enum AgentIdentityCustodyProfileKind
{
    TpmBacked = 0,
    SoftwareSealed = 1,
}
