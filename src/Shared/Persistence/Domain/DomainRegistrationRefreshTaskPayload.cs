using System.Text.Json;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>
/// JSON body on the registry task queue for registration refresh work.
/// </summary>
public sealed class DomainRegistrationRefreshTaskPayload
{
    /// <summary>
    /// Gets or sets the linked DNS domain identifier.
    /// </summary>
    public Guid DomainId { get; set; }

    /// <summary>
    /// Gets or sets the canonical DNS name.
    /// </summary>
    public string DNSName { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the sync trigger reason.
    /// </summary>
    public string Trigger { get; set; } = "scheduled";

    /// <summary>
    /// Gets or sets the normalized registrar name discovered by the worker.
    /// </summary>
    public string? RegistrarName { get; set; }

    /// <summary>
    /// Gets or sets the registration expiry discovered by the worker.
    /// </summary>
    public DateTime? ExpiresAtUtc { get; set; }

    /// <summary>
    /// Gets or sets the transfer lock kind discovered by the worker.
    /// </summary>
    public string? TransferLockKind { get; set; }

    /// <summary>
    /// Gets or sets normalized public status kinds discovered by the worker.
    /// </summary>
    public IReadOnlyList<string>? StatusKinds { get; set; }

    /// <summary>
    /// Serializes the payload.
    /// </summary>
    /// <returns>JSON body for the registry task row.</returns>
    public string ToJson()
        => JsonSerializer.Serialize(this, DomainRegistrationJsonContext.Default.DomainRegistrationRefreshTaskPayload);

    /// <summary>
    /// Deserializes a registration refresh task payload.
    /// </summary>
    /// <param name="json">Serialized payload.</param>
    /// <returns>Deserialized payload.</returns>
    /// <exception cref="InvalidOperationException">The payload cannot be parsed.</exception>
    public static DomainRegistrationRefreshTaskPayload Deserialize(string json)
        => JsonSerializer.Deserialize<DomainRegistrationRefreshTaskPayload>(
               json,
               DomainRegistrationJsonContext.Default.DomainRegistrationRefreshTaskPayload)
           ?? throw new InvalidOperationException("Invalid domain registration refresh task payload.");

    /// <summary>
    /// Creates a successful payload copy enriched with registrar lookup results.
    /// </summary>
    /// <param name="state">Registrar lookup results.</param>
    /// <returns>Enriched payload copy for task <c>result_json</c>.</returns>
    public DomainRegistrationRefreshTaskPayload WithResult(DomainRegistrationState state) =>
        new()
        {
            DomainId = state.IdDNSDomain,
            DNSName = state.DNSName,
            Trigger = Trigger,
            RegistrarName = state.RegistrarName,
            ExpiresAtUtc = state.ExpiresAtUtc,
            TransferLockKind = state.TransferLockKind,
            StatusKinds = state.StatusKinds,
        };
}
