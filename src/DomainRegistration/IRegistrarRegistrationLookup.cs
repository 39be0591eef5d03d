using AlreLio.Shared.Persistence.Domain;

namespace AlreLio.DomainRegistration;

/// <summary>
/// Looks up a catalogue domain's registration by its id, using the domain's linked registrar
/// account first and the public sources after it.
/// </summary>
public interface IRegistrarRegistrationLookup
{
    Task<DomainRegistrationLookupResult> LookupAsync(Guid domainId, CancellationToken ct = default);
}
