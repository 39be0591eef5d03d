/*
 * Holds a list of contact snapshots and converts it to and from JSON through
 * DomainRegistrationJsonContext.Default, the same way the attention kinds snapshot does.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace AlreLio.Shared.Persistence.Domain;

public sealed class DomainRegistrationContactsSnapshot
{
    public List<DomainRegistrationContactSnapshot> Contacts { get; set; } = [];

    public string ToJson()
        => JsonSerializer.Serialize(this, DomainRegistrationJsonContext.Default.DomainRegistrationContactsSnapshot);

    public static DomainRegistrationContactsSnapshot FromJson(string? json)
    {
        // Blank or null input and a JSON null literal both produce an empty Contacts list instead
        // of a null result.
        if (string.IsNullOrWhiteSpace(json))
            return new DomainRegistrationContactsSnapshot();

        return JsonSerializer.Deserialize(json, DomainRegistrationJsonContext.Default.DomainRegistrationContactsSnapshot)
               ?? new DomainRegistrationContactsSnapshot();
    }
}
