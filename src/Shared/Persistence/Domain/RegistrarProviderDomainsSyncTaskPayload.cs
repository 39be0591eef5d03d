using System.Text.Json;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>
/// JSON body on the task queue for provider-owned registrar allowlist observation.
/// </summary>
public sealed class RegistrarProviderDomainsSyncTaskPayload
{
    /// <summary>
    /// Gets or sets the registrar provider whose allowlist should be observed.
    /// </summary>
    public Guid ProviderId { get; set; }

    /// <summary>
    /// Gets or sets the sync trigger reason.
    /// </summary>
    public string Trigger { get; set; } = "scheduled";

    /// <summary>
    /// Serializes the payload to JSON.
    /// </summary>
    public string ToJson()
        => JsonSerializer.Serialize(
            this,
            DomainRegistrationJsonContext.Default.RegistrarProviderDomainsSyncTaskPayload);

    /// <summary>
    /// Deserializes a provider domains observation payload.
    /// </summary>
    public static RegistrarProviderDomainsSyncTaskPayload Deserialize(string json)
        => JsonSerializer.Deserialize<RegistrarProviderDomainsSyncTaskPayload>(
               json,
               DomainRegistrationJsonContext.Default.RegistrarProviderDomainsSyncTaskPayload)
           ?? throw new InvalidOperationException("Invalid registrar provider domains sync task payload.");
}
