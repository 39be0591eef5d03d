using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>
/// Request-specific contact and attention snapshots.
/// </summary>
public sealed record DomainRegistrationContactSnapshot(string Role, string? Email, string? Organization, string? DisplayName = null);

/// <summary>
/// Wraps the contact list in an object, so the stored JSON is an object holding a Contacts array
/// rather than a bare array.
/// </summary>
public sealed class DomainRegistrationContactsSnapshot
{
    /// <summary>
    /// Defaults to an empty list, so a new snapshot serializes as an empty array, not null.
    /// </summary>
    public List<DomainRegistrationContactSnapshot> Contacts { get; set; } = [];
}

public sealed class DomainRegistrationAttentionKindsSnapshot
{
    /// <summary>
    /// Starts empty, so an instance with no kinds added still holds a usable empty list.
    /// </summary>
    public List<string> Kinds { get; set; } = [];
}

[JsonSerializable(typeof(DomainRegistrationContactsSnapshot))]
[JsonSerializable(typeof(DomainRegistrationAttentionKindsSnapshot))]
[JsonSerializable(typeof(DomainRegistrationRefreshTaskPayload))]
[JsonSerializable(typeof(RegistrarProviderDomainsSyncTaskPayload))]
internal sealed partial class DomainRegistrationJsonContext : JsonSerializerContext;
