using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Configuration;

[System.Text.Json.Serialization.JsonSerializable(typeof(AgentIdentityMeta))]
[System.Text.Json.Serialization.JsonSourceGenerationOptions(
    PropertyNamingPolicy = System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
    WriteIndented = true)]
internal sealed partial class AgentIdentityMetaJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
