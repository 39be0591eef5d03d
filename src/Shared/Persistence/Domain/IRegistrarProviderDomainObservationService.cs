/*
 * Declares how one registrar provider's inventory is applied: the caller passes the provider id
 * and the DNS names seen at that provider, and gets back a result object describing the outcome.
 */
using AlreLio.Data.Persistence.Domain;
using AlreLio.DomainRegistration;
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Catalogue;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace AlreLio.Shared.Persistence.Domain;

/// <summary>Implemented by <see cref="RegistrarProviderDomainObservationService" />.</summary>
public interface IRegistrarProviderDomainObservationService
{
    Task<RegistrarProviderDomainObservationResult> ApplyInventoryAsync(Guid registrarProviderId, IReadOnlyList<string> observedDnsNames, CancellationToken ct = default);
}
