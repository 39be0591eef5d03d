/*
 * Immutable row from a domain list: the domain name plus an optional expiry.
 */
namespace AlreLio.DomainRegistration.OpenSrs;

public sealed record OpenSrsDomainListItem(
    string DNSName,
    DateTime? ExpiresAtUtc);
