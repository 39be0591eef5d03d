/*
 * Catalogue contract for DNS provider rows keyed by Guid: list, find, add, update and delete, plus
 * queries for the domain names attached to providers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Shared.Persistence;

/// <summary>Mutations and credential reads for <c>dns_providers</c>.</summary>
public interface ICatalogueDNSProviderMutationService
{
  Task<IReadOnlyList<DNSProviderEntity>> ListAsync(CancellationToken ct = default);

  Task<DNSProviderEntity> FindAsync(Guid providerId, CancellationToken ct = default);

  Task<DNSProviderEntity> AddAsync(CreateDNSProviderRequest request, CancellationToken ct = default);

  Task UpdateAsync(Guid providerId, UpdateDNSProviderRequest request, CancellationToken ct = default);

  Task DeleteAsync(Guid providerId, CancellationToken ct = default);

  /// <summary>
  /// Single-provider form of the batch lookup below.
  /// </summary>
  Task<IReadOnlyList<string>> ListAttachedDomainNamesAsync(Guid providerId, CancellationToken ct = default);

  /// <summary>
  /// Batch form that maps each provider id to its attached domain names, so that a list of
  /// providers needs one call instead of one per provider.
  /// </summary>
  Task<IReadOnlyDictionary<Guid, string[]>> ListAttachedDomainNamesByProviderIdsAsync(
    IReadOnlyCollection<Guid> providerIds,
    CancellationToken ct = default);

  /// <summary>Decrypts the stored provider credential ciphertext. Treat the result as sensitive.</summary>
  Task<string> GetDecryptedCredentialAsync(Guid providerId, CancellationToken ct = default);
}
