/*
 * Holds a list of kind strings and converts it to and from JSON through the type metadata in
 * DomainRegistrationJsonContext.Default rather than runtime reflection.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace AlreLio.Shared.Persistence.Domain;

public sealed class DomainRegistrationAttentionKindsSnapshot
{
    public List<string> Kinds { get; set; } = [];

    public string ToJson()
        => JsonSerializer.Serialize(this, DomainRegistrationJsonContext.Default.DomainRegistrationAttentionKindsSnapshot);

    public static DomainRegistrationAttentionKindsSnapshot FromJson(string? json)
    {
        // Null, empty or whitespace input gives an empty snapshot, and so does a JSON null literal
        // below, so callers never get null back.
        if (string.IsNullOrWhiteSpace(json))
            return new DomainRegistrationAttentionKindsSnapshot();

        return JsonSerializer.Deserialize(json, DomainRegistrationJsonContext.Default.DomainRegistrationAttentionKindsSnapshot)
               ?? new DomainRegistrationAttentionKindsSnapshot();
    }
}
