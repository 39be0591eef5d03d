using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>Source-generated JSON metadata for <see cref="CertificateRevokeTaskPayload"/>.</summary>
[JsonSerializable(typeof(CertificateRevokeTaskPayload))]
public sealed partial class CertificateRevokeTaskJsonContext : JsonSerializerContext;
