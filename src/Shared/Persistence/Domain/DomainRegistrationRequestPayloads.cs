using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Domain;

[JsonSerializable(typeof(DomainRegistrationContactsSnapshot))]
[JsonSerializable(typeof(DomainRegistrationAttentionKindsSnapshot))]
[JsonSerializable(typeof(DomainRegistrationRefreshTaskPayload))]
[JsonSerializable(typeof(RegistrarProviderDomainsSyncTaskPayload))]
internal sealed partial class DomainRegistrationJsonContext : JsonSerializerContext;
