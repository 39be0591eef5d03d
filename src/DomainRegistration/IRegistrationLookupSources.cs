/*
 * Contract for three separate ways to look up a domain's registration: through the registrar with
 * explicit OpenSRS credentials and a registrar label, through RDAP, or through WHOIS. Each returns
 * a RegistrationLookupResult and takes an optional cancellation token.
 */
using AlreLio.DomainRegistration.OpenSrs;

namespace AlreLio.DomainRegistration;

public interface IRegistrationLookupSources
{
    Task<RegistrationLookupResult> TryRegistrarLookupAsync(
        OpenSrsCredentials credentials,
        string dnsName,
        string registrarLabel,
        CancellationToken ct = default);

    Task<RegistrationLookupResult> TryRdapLookupAsync(string dnsName, CancellationToken ct = default);

    Task<RegistrationLookupResult> TryWhoisLookupAsync(string dnsName, CancellationToken ct = default);
}
