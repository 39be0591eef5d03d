/*
 * Turns an RDAP domain JSON document into a RegistrationLookupResult. The registrar name comes
 * from vCards of registrar-role entities, the expiry from the events list, the transfer lock from
 * the status array and the contacts from every other role. Entities, including nested ones, are
 * walked depth-first, and vCard fields are read from the jCard property list. A caller can use
 * ShouldFetchRelatedContacts and FindRelatedRdapDomainUrls to decide whether to follow related
 * links, then combine the two results with MergeLookupResults. Absent members give null, unknown
 * or an empty list.
 */
using System.Text.Json;

namespace AlreLio.DomainRegistration.Registry.Rdap;

internal static class RdapDomainParser
{
    public static RegistrationLookupResult ParseDomain(JsonElement root)
    {
        var registrarName = FindRegistrarName(root);
        var expires = FindExpirationUtc(root);
        var lockKind = ParseTransferLock(root);
        var contacts = ContactNormalizer.NormalizeContacts(ParseContacts(root));
        return new RegistrationLookupResult(registrarName, expires, lockKind, contacts);
    }

    /// <summary>
    /// True when there are no contacts, or when either an identity role (administrative or
    /// registrant) or the technical role is missing. Example: registrant plus technical gives
    /// false; registrant alone gives true.
    /// </summary>
    public static bool ShouldFetchRelatedContacts(IReadOnlyList<RegistrationContact> contacts)
    {
        if (contacts.Count == 0)
            return true;

        var roles = contacts.Select(c => c.Role).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var hasIdentity = roles.Contains("administrative") || roles.Contains("registrant");
        var hasTechnical = roles.Contains("technical");
        return !(hasIdentity && hasTechnical);
    }

    /// <summary>
    /// Lazily yields the href of every link whose rel is related and whose type is absent, blank or
    /// contains rdap+json. Blank hrefs are skipped.
    /// </summary>
    public static IEnumerable<string> FindRelatedRdapDomainUrls(JsonElement root)
    {
        if (!root.TryGetProperty("links", out var links))
            yield break;

        if (links.ValueKind != JsonValueKind.Array)
            yield break;

        foreach (var link in links.EnumerateArray())
        {
            if (!link.TryGetProperty("rel", out var rel)
                || !string.Equals(rel.GetString(), "related", StringComparison.OrdinalIgnoreCase))
                continue;

            // A link without a type member is still accepted.
            if (link.TryGetProperty("type", out var typeEl))
            {
                var type = typeEl.GetString();
                if (!string.IsNullOrWhiteSpace(type)
                    && !type.Contains("rdap+json", StringComparison.OrdinalIgnoreCase))
                    continue;
            }

            if (link.TryGetProperty("href", out var hrefEl))
            {
                var href = hrefEl.GetString();
                if (!string.IsNullOrWhiteSpace(href))
                    yield return href;
            }
        }
    }

    /// <summary>
    /// The related result wins for registrar and expiry when it has a value. The transfer lock
    /// always comes from the registry result, and contacts are combined by ContactNormalizer.
    /// </summary>
    public static RegistrationLookupResult MergeLookupResults(
        RegistrationLookupResult registry,
        RegistrationLookupResult related)
    {
        return registry with
        {
            RegistrarName = related.RegistrarName ?? registry.RegistrarName,
            ExpiresAtUtc = related.ExpiresAtUtc ?? registry.ExpiresAtUtc,
            TransferLockKind = registry.TransferLockKind,
            Contacts = ContactNormalizer.MergeContacts(registry.Contacts, related.Contacts)
        };
    }

    /// <summary>
    /// The first registrar entity in depth-first order that has a vcardArray decides the answer, fn
    /// before org, even when both are missing. Registrar entities without a vCard are passed over.
    /// </summary>
    private static string? FindRegistrarName(JsonElement root)
    {
        foreach (var entity in EnumerateEntities(root))
        {
            if (!HasRole(entity, "registrar"))
                continue;

            if (entity.TryGetProperty("vcardArray", out var vcard))
                return ParseVcardField(vcard, "fn") ?? ParseVcardField(vcard, "org");
        }

        return null;
    }

    /// <summary>
    /// The first expiration or registrar expiration event with a parsable date wins; an unparsable
    /// date moves on to the next event. The null provider means the current culture is used.
    /// RoundtripKind keeps a Z or offset as an exact instant, while a date with no zone stays
    /// unspecified and ToUniversalTime treats it as local time.
    /// </summary>
    private static DateTime? FindExpirationUtc(JsonElement root)
    {
        if (!root.TryGetProperty("events", out var events) || events.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var ev in events.EnumerateArray())
        {
            if (!ev.TryGetProperty("eventAction", out var action))
                continue;

            var actionName = action.GetString();
            if (!string.Equals(actionName, "expiration", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(actionName, "registrar expiration", StringComparison.OrdinalIgnoreCase))
                continue;

            if (!ev.TryGetProperty("eventDate", out var dateEl))
                continue;

            var raw = dateEl.GetString();
            if (DateTime.TryParse(
                    raw,
                    null,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out var parsed))
            {
                return parsed.ToUniversalTime();
            }
        }

        return null;
    }

    /// <summary>
    /// Without a status array the answer is unknown. Blank status strings are dropped before
    /// TransferLockParser sees them.
    /// </summary>
    private static string ParseTransferLock(JsonElement root)
    {
        if (!root.TryGetProperty("status", out var status) || status.ValueKind != JsonValueKind.Array)
            return "unknown";

        var statuses = status.EnumerateArray()
            .Select(s => s.GetString())
            .Where(v => !string.IsNullOrWhiteSpace(v))
            .Cast<string>();

        return TransferLockParser.ParseFromStatusLines(statuses);
    }

    /// <summary>
    /// Makes one contact per role per entity, nested entities included, so an entity listed as both
    /// administrative and technical yields two contacts with the same vCard data. Registrar and
    /// reseller roles are skipped, roles are lowercased, and ParseDomain normalizes the list
    /// afterwards.
    /// </summary>
    private static List<RegistrationContact> ParseContacts(JsonElement root)
    {
        var contacts = new List<RegistrationContact>();
        if (!root.TryGetProperty("entities", out var entities) || entities.ValueKind != JsonValueKind.Array)
            return contacts;

        foreach (var entity in entities.EnumerateArray())
        {
            foreach (var target in EnumerateEntityAndNested(entity))
            {
                if (!target.TryGetProperty("roles", out var roles) || roles.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var roleEl in roles.EnumerateArray())
                {
                    var roleValue = roleEl.GetString();
                    if (string.IsNullOrWhiteSpace(roleValue))
                        continue;

                    if (roleValue is "registrar" or "reseller")
                        continue;

                    // When vcardArray is missing, vcard is a default element of kind Undefined.
                    // ParseVcardField then returns null for every field, and the contact keeps
                    // only its role.
                    target.TryGetProperty("vcardArray", out var vcard);
                    contacts.Add(
                        new RegistrationContact(
                            roleValue.ToLowerInvariant(),
                            ParseVcardField(vcard, "email"),
                            ParseVcardField(vcard, "org"),
                            ParseVcardField(vcard, "fn")));
                }
            }
        }

        return contacts;
    }

    private static IEnumerable<JsonElement> EnumerateEntities(JsonElement root)
    {
        if (!root.TryGetProperty("entities", out var entities))
            yield break;

        if (entities.ValueKind != JsonValueKind.Array)
            yield break;

        foreach (var entity in entities.EnumerateArray())
        {
            foreach (var nested in EnumerateEntityAndNested(entity))
                yield return nested;
        }
    }

    /// <summary>
    /// Pre-order walk: the entity itself first, then each nested entity with its descendants in
    /// array order.
    /// </summary>
    private static IEnumerable<JsonElement> EnumerateEntityAndNested(JsonElement entity)
    {
        yield return entity;

        if (!entity.TryGetProperty("entities", out var nested))
            yield break;

        if (nested.ValueKind != JsonValueKind.Array)
            yield break;

        foreach (var child in nested.EnumerateArray())
        {
            foreach (var candidate in EnumerateEntityAndNested(child))
                yield return candidate;
        }
    }

    private static bool HasRole(JsonElement entity, string role)
    {
        if (!entity.TryGetProperty("roles", out var roles) || roles.ValueKind != JsonValueKind.Array)
            return false;

        return roles.EnumerateArray()
            .Any(r => string.Equals(r.GetString(), role, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Expects the jCard shape: element 1 is the property list, and each property is an array of
    /// name, parameters, type and value. The first property whose name matches case-insensitively
    /// gives its trimmed value. Example: a property of email, empty parameters, text and an address
    /// padded with spaces returns the address without the spaces.
    /// </summary>
    private static string? ParseVcardField(JsonElement? vcard, string fieldName)
    {
        if (vcard is null || vcard.Value.ValueKind != JsonValueKind.Array)
            return null;

        var arr = vcard.Value;
        if (arr.GetArrayLength() < 2)
            return null;

        var properties = arr[1];
        if (properties.ValueKind != JsonValueKind.Array)
            return null;

        foreach (var prop in properties.EnumerateArray())
        {
            if (prop.ValueKind != JsonValueKind.Array)
                continue;

            // A property with fewer than four elements has no value slot and is skipped.
            if (prop.GetArrayLength() < 4)
                continue;

            var name = prop[0].GetString();
            if (!string.Equals(name, fieldName, StringComparison.OrdinalIgnoreCase))
                continue;

            var value = prop[3].GetString();
            return value?.Trim();
        }

        return null;
    }
}
