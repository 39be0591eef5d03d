/*
 * One contact of a lookup, tagged by role; its text fields may be missing.
 */
namespace AlreLio.DomainRegistration;

public sealed record RegistrationContact(
    string Role,
    string? Email,
    string? Organization,
    string? DisplayName = null);
