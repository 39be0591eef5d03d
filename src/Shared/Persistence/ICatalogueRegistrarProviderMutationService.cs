using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Shared.Persistence;

/// <summary>Mutations and credential reads for <c>registrar_providers</c> (inbound domain-on-the-wire feed).</summary>
public interface ICatalogueRegistrarProviderMutationService
{
  /// <summary>
  /// Registrar provider rows; credentials stay encrypted at rest.
  /// </summary>
  Task<IReadOnlyList<RegistrarProviderEntity>> ListAsync(CancellationToken ct = default);

  Task<RegistrarProviderEntity> FindAsync(Guid providerId, CancellationToken ct = default);

  Task<RegistrarProviderEntity> AddAsync(CreateRegistrarProviderRequest request, CancellationToken ct = default);

  /// <summary>
  /// Changed credentials should pass the connection verifier before saving.
  /// </summary>
  Task UpdateAsync(Guid providerId, UpdateRegistrarProviderRequest request, CancellationToken ct = default);

  /// <summary>
  /// Removes the registrar provider row.
  /// </summary>
  Task DeleteAsync(Guid providerId, CancellationToken ct = default);

  /// <summary>Decrypts the stored provider credential ciphertext. Treat the result as sensitive.</summary>
  Task<string> GetDecryptedCredentialAsync(Guid providerId, CancellationToken ct = default);
}
