/*
 * Holds what one registration lookup returned: registrar, expiry, transfer lock kind and
 * role-tagged contacts with optional email, organization and display name.
 */
namespace AlreLio.Shared.Persistence.Domain
{
    public sealed record DomainRegistrationContactSnapshot(
        string Role,
        string? Email,
        string? Organization,
        string? DisplayName = null);

    public sealed record DomainRegistrationLookupResult(
        string? RegistrarName,
        DateTime? ExpiresAtUtc,
        string? TransferLockKind,
        IReadOnlyList<DomainRegistrationContactSnapshot> Contacts);
}
