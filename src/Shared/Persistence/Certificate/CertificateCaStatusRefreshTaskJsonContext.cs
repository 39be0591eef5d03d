using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>Source-generated JSON metadata for <see cref="CertificateCaStatusRefreshTaskPayload"/>.</summary>
[JsonSerializable(typeof(CertificateCaStatusRefreshTaskPayload))]
public sealed partial class CertificateCaStatusRefreshTaskJsonContext : JsonSerializerContext;
