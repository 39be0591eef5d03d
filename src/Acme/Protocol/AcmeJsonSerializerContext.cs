using System.Text.Json.Serialization;

namespace AlreLio.Acme.Protocol;

/// <summary>
/// Source-generated JSON metadata for the ACME wire objects and the stored account metadata.
/// </summary>
[JsonSourceGenerationOptions(DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(AcmeAccountMetadataFile))]
[JsonSerializable(typeof(AcmeDirectoryResponse))]
[JsonSerializable(typeof(AcmeOrderResponse))]
[JsonSerializable(typeof(AcmeAuthorizationResponse))]
[JsonSerializable(typeof(AcmeChallenge))]
[JsonSerializable(typeof(AcmeProblemDetails))]
[JsonSerializable(typeof(AcmeAccountResponse))]
internal sealed partial class AcmeJsonSerializerContext : JsonSerializerContext;
