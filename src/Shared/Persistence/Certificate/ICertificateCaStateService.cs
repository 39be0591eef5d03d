/*
 * Declares lookup, batch listing, upsert and a revoked check over the CA state of each
 * certificate.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface ICertificateCaStateService
{
  /// <summary>
  /// FindByCertificateIdAsync returns a nullable CertificateCaState, so callers must handle null.
  /// UpsertAsync returns a non-nullable one.
  /// </summary>
  Task<CertificateCaState?> FindByCertificateIdAsync(Guid certificateId, CancellationToken ct = default);

  Task<IReadOnlyList<CertificateCaState>> ListByCertificateIdsAsync(IReadOnlyList<Guid> certificateIds, CancellationToken ct = default);

  Task<CertificateCaState> UpsertAsync(UpsertCertificateCaStateRequest request, CancellationToken ct = default);

  Task<bool> IsCertificateRevokedAtCaAsync(Guid certificateId, CancellationToken ct = default);
}
