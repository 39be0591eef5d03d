/*
 * Contract for a single registration lookup of one DNS name.
 */
namespace AlreLio.DomainRegistration;

public interface IRegistryRegistrationLookup
{
    Task<RegistrationLookupResult> LookupAsync(string dnsName, CancellationToken ct = default);
}
