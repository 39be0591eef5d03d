using System.Text.Json.Serialization;

namespace AlreLio.Shared.Api;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(ApiErrorResponse))]
public partial class SharedJsonContext : JsonSerializerContext
{
}
