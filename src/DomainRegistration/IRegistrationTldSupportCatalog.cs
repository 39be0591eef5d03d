/*
 * Contract that answers, for each TLD, whether it is managed and which lookup source kind to
 * expect.
 */
namespace AlreLio.DomainRegistration;

public interface IRegistrationTldSupportCatalog
{
    Task<bool> IsManagedTldAsync(string tld, CancellationToken ct = default);

    Task<string> ResolveExpectedLookupSourceKindAsync(string tld, CancellationToken ct = default);
}
