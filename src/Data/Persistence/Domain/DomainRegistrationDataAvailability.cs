/*
 * Reports which registration facts a lookup actually supplied, as yes/no flags for source
 * confirmation, registrar, expiry, transfer lock and each contact role. The second overload passes
 * a DomainRegistrationState's fields into the first.
 */
using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.Data.Persistence.Domain;

public static class DomainRegistrationDataAvailability
{
    public static DomainRegistrationDataAvailabilitySnapshot Compute(
        string? registrarName,
        DateTime? expiresAtUtc,
        string? transferLockKind,
        IReadOnlyList<DomainRegistrationContactSnapshot> contacts,
        DateTime? lastCheckedAtUtc,
        DateTime? nextCheckAtUtc,
        string? lastCheckError)
    {
        // The source counts as confirmed only after a check has run and the lookup rules do not
        // mark the state as unsupported.
        var sourceConfirmed = lastCheckedAtUtc is not null
            && !DomainRegistrationLookupErrors.IsUnsupportedRegistrationState(
                lastCheckedAtUtc,
                nextCheckAtUtc,
                lastCheckError);

        var registrar = !string.IsNullOrWhiteSpace(registrarName);
        var expires = expiresAtUtc is not null;
        // Lock values of unknown or null count as unavailable.
        var transferLock = transferLockKind is "on" or "off";

        return new DomainRegistrationDataAvailabilitySnapshot(
            sourceConfirmed,
            registrar,
            expires,
            transferLock,
            HasRoleContact(contacts, "registrant"),
            HasRoleContact(contacts, "administrative"),
            HasRoleContact(contacts, "technical"));
    }

    public static DomainRegistrationDataAvailabilitySnapshot Compute(DomainRegistrationState state)
        => Compute(
            state.RegistrarName,
            state.ExpiresAtUtc,
            state.TransferLockKind,
            state.Contacts,
            state.LastCheckedAtUtc,
            state.NextCheckAtUtc,
            state.LastCheckError);

    private static bool HasRoleContact(
        IReadOnlyList<DomainRegistrationContactSnapshot> contacts,
        string role)
    {
        // Only the first contact with the role, ignoring case, is checked, and it must have a
        // non-blank email, organization or display name.
        var contact = contacts.FirstOrDefault(c =>
            string.Equals(c.Role, role, StringComparison.OrdinalIgnoreCase));
        return contact is not null && DomainRegistrationAttentionClassifier.HasUsableContact(contact);
    }
}
