/*
 * Combines registrar, RDAP and WHOIS lookup results into one, taking each field from the first
 * source that has it, in that priority order. Merge first rejects the case where no source has
 * useful data. It then picks registrar name, expiry and transfer lock independently and merges
 * contacts role by role. Finally it hands the merged record, with the TLD, to TransferLockPolicy.
 * Because fields are chosen separately, the result can mix values from different sources.
 */
namespace AlreLio.DomainRegistration;

public static class RegistrationLookupMerger
{
    public static RegistrationLookupResult Merge(
        string tld,
        RegistrationLookupResult? registrar,
        RegistrationLookupResult? rdap,
        RegistrationLookupResult? whois)
    {
        // Throws rather than returning an empty record when every source is null or holds only
        // blank values.
        if (!HasAnyUsefulData(registrar, rdap, whois))
        {
            throw new RegistrationLookupNotFoundException();
        }

        var merged = new RegistrationLookupResult(
            PickString(s => s.RegistrarName, registrar, rdap, whois),
            PickDate(s => s.ExpiresAtUtc, registrar, rdap, whois),
            PickTransferLock(registrar, rdap, whois),
            MergeContacts(registrar, rdap, whois));

        return TransferLockPolicy.ApplyToResult(tld, merged);
    }

    public static bool HasAnyUsefulData(
        RegistrationLookupResult? registrar,
        RegistrationLookupResult? rdap,
        RegistrationLookupResult? whois)
    {
        return HasUsefulData(registrar) || HasUsefulData(rdap) || HasUsefulData(whois);
    }

    /// <summary>
    /// A source counts as useful if it has any of these: a non-blank registrar name, an expiry, a
    /// transfer lock of exactly "on" or "off" (case-sensitive), or at least one contact with a
    /// non-blank email, organization or display name.
    /// </summary>
    public static bool HasUsefulData(RegistrationLookupResult? result)
    {
        if (result is null)
        {
            return false;
        }

        var hasBase =
            !string.IsNullOrWhiteSpace(result.RegistrarName) ||
            result.ExpiresAtUtc.HasValue ||
            result.TransferLockKind is "on" or "off";

        return hasBase || result.Contacts.Any(HasUsableContact);
    }

    private static bool HasUsableContact(RegistrationContact contact)
    {
        return !string.IsNullOrWhiteSpace(contact.Email)
               || !string.IsNullOrWhiteSpace(contact.Organization)
               || !string.IsNullOrWhiteSpace(contact.DisplayName);
    }

    /// <summary>
    /// Whitespace-only values count as missing; the value returned is not trimmed.
    /// </summary>
    private static string? PickString(
        Func<RegistrationLookupResult, string?> selector,
        params RegistrationLookupResult?[] sources)
    {
        foreach (var source in sources)
        {
            if (source is null)
            {
                continue;
            }

            var value = selector(source);

            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    private static DateTime? PickDate(
        Func<RegistrationLookupResult, DateTime?> selector,
        params RegistrationLookupResult?[] sources)
    {
        foreach (var source in sources)
        {
            if (source is null)
            {
                continue;
            }

            var value = selector(source);

            if (value.HasValue)
            {
                return value.Value;
            }
        }

        return null;
    }

    /// <summary>
    /// Works in two passes. The first returns the first source with "on" or "off". Failing that,
    /// the second returns the first non-null source whose value is not exactly "unknown"; otherwise
    /// the result is "unknown". Example: registrar "unknown", RDAP "off", WHOIS "on" gives "off".
    /// </summary>
    private static string PickTransferLock(params RegistrationLookupResult?[] sources)
    {
        foreach (var source in sources)
        {
            if (source is null)
            {
                continue;
            }

            if (source.TransferLockKind is "on" or "off")
            {
                return source.TransferLockKind;
            }
        }

        foreach (var source in sources)
        {
            if (source is not null && !string.Equals(source.TransferLockKind, "unknown", StringComparison.Ordinal))
            {
                return source.TransferLockKind;
            }
        }

        return "unknown";
    }

    private static IReadOnlyList<RegistrationContact> MergeContacts(
        RegistrationLookupResult? registrar,
        RegistrationLookupResult? rdap,
        RegistrationLookupResult? whois)
    {
        // Roles are gathered case-insensitively, so "Admin" and "admin" merge into one entry
        // carrying the spelling seen first.
        var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var source in new[]
                 {
                     registrar,
                     rdap,
                     whois
                 })
        {
            if (source is null)
            {
                continue;
            }

            foreach (var contact in source.Contacts)
            {
                roles.Add(contact.Role);
            }
        }

        var contacts = new List<RegistrationContact>();

        foreach (var role in roles)
        {
            var merged = MergeContactRole(role, registrar, rdap, whois);

            if (merged is not null)
            {
                contacts.Add(merged);
            }
        }

        // Roles whose merged fields are all blank were dropped above; the rest go through
        // ContactNormalizer before returning.
        return ContactNormalizer.NormalizeContacts(contacts);
    }

    /// <summary>
    /// Each field is picked separately across sources. So if the registrar's admin has an
    /// organization but no email and the RDAP admin has an email, the result keeps the registrar
    /// organization and takes the RDAP email. Returns null when all three fields stay blank.
    /// </summary>
    private static RegistrationContact? MergeContactRole(
        string role,
        RegistrationLookupResult? registrar,
        RegistrationLookupResult? rdap,
        RegistrationLookupResult? whois)
    {
        var fromRegistrar = FindRole(registrar, role);
        var fromRdap = FindRole(rdap, role);
        var fromWhois = FindRole(whois, role);

        var email = PickString(c => c.Email, fromRegistrar, fromRdap, fromWhois);
        var organization = PickString(c => c.Organization, fromRegistrar, fromRdap, fromWhois);
        var displayName = PickString(c => c.DisplayName, fromRegistrar, fromRdap, fromWhois);

        if (string.IsNullOrWhiteSpace(email) &&
            string.IsNullOrWhiteSpace(organization) &&
            string.IsNullOrWhiteSpace(displayName))
        {
            return null;
        }

        return new RegistrationContact(role, email, organization, displayName);
    }

    /// <summary>
    /// Within one source only the first contact of a role is used; later duplicates of that role
    /// are ignored.
    /// </summary>
    private static RegistrationContact? FindRole(
        RegistrationLookupResult? source,
        string role)
    {
        return source?.Contacts.FirstOrDefault(c =>
            string.Equals(c.Role, role, StringComparison.OrdinalIgnoreCase));
    }

    private static string? PickString(
        Func<RegistrationContact, string?> selector,
        params RegistrationContact?[] contacts)
    {
        foreach (var contact in contacts)
        {
            if (contact is null)
            {
                continue;
            }

            var value = selector(contact);

            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }
}
