/*
 * Collapses registration contacts to one per role and fills a missing administrative contact from
 * the registrant. Roles are compared case-insensitively, and when several contacts share a role
 * the last one seen is kept. MergeContacts lays supplemental contacts over primary ones by role
 * and then applies the same normalization.
 */
namespace AlreLio.DomainRegistration;

internal static class ContactNormalizer
{
    public static IReadOnlyList<RegistrationContact> NormalizeContacts(IEnumerable<RegistrationContact> contacts)
    {
        var byRole = new Dictionary<string, RegistrationContact>(StringComparer.OrdinalIgnoreCase);
        foreach (var contact in contacts)
        {
            byRole[contact.Role] = contact;
        }

        var output = byRole.Values.ToList();
        var hasAdmin = output.Any(c => string.Equals(c.Role, "administrative", StringComparison.OrdinalIgnoreCase));
        if (!hasAdmin)
        {
            var registrant = output.FirstOrDefault(c => string.Equals(c.Role, "registrant", StringComparison.OrdinalIgnoreCase));
            if (registrant is not null)
            {
                // The with expression adds a copy under the new role, so the registrant itself
                // also stays in the list.
                output.Add(registrant with { Role = "administrative" });
            }
        }

        return output;
    }

    public static IReadOnlyList<RegistrationContact> MergeContacts(
        IReadOnlyList<RegistrationContact> primary,
        IReadOnlyList<RegistrationContact> supplemental)
    {
        var byRole = new Dictionary<string, RegistrationContact>(StringComparer.OrdinalIgnoreCase);
        foreach (var contact in primary)
        {
            byRole[contact.Role] = contact;
        }

        // Supplemental runs second, so for primary [registrant A, tech B] and supplemental
        // [Registrant C] the result holds C, B and an administrative copy of C.
        foreach (var contact in supplemental)
        {
            byRole[contact.Role] = contact;
        }

        return NormalizeContacts(byRole.Values);
    }
}
