/*
 * Immutable records for one domain's registrar details: an optional expiry, a transfer lock label,
 * and its contacts by role.
 */
namespace AlreLio.DomainRegistration.OpenSrs;

public sealed record OpenSrsDomainInfo(
    string DNSName,
    DateTime? ExpiresAtUtc,
    string TransferLockKind,
    IReadOnlyList<OpenSrsContactInfo> Contacts);

public sealed record OpenSrsContactInfo(
    string Role,
    string Email,
    string Organization,
    string DisplayName);
