using AlreLio.Shared.Persistence.Certificate;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Certificate;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(CaProviderCapabilities))]
[JsonSerializable(typeof(CaProviderCapabilitiesPatch))]
internal sealed partial class CaProviderCapabilitiesJsonContext : JsonSerializerContext;
