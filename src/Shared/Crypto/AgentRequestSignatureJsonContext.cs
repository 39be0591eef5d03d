using System.Text.Json.Serialization;

namespace AlreLio.Shared.Crypto;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(AgentRequestSignatureEnvelopeDto))]
internal sealed partial class AgentRequestSignatureJsonContext : JsonSerializerContext
{
}
