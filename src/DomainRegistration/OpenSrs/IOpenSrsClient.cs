/*
 * Contract for registrar calls, each taking explicit OpenSrsCredentials: a credential check that
 * returns nothing, a detail lookup for one domain, and a list of domains.
 */
namespace AlreLio.DomainRegistration.OpenSrs;

public interface IOpenSrsClient
{
    Task TestCredentialsAsync(OpenSrsCredentials credentials, CancellationToken ct = default);

    Task<OpenSrsDomainInfo> LookupDomainAsync(
        OpenSrsCredentials credentials,
        string dnsName,
        CancellationToken ct = default);

    Task<IReadOnlyList<OpenSrsDomainListItem>> ListDomainsAsync(
        OpenSrsCredentials credentials,
        CancellationToken ct = default);
}
