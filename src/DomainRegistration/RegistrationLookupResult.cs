/*
 * Registration data from one lookup source, or the merged result of several.
 */
namespace AlreLio.DomainRegistration;

public sealed record RegistrationLookupResult(
    string? RegistrarName,
    DateTime? ExpiresAtUtc,
    string TransferLockKind,
    IReadOnlyList<RegistrationContact> Contacts);
