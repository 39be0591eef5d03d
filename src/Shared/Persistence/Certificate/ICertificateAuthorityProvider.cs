/*
 * Declares a pluggable certificate authority backend identified by its CaProviderKind. It offers
 * capability checks, then issue, status-read and revoke calls, each of which receives the backend
 * and CA profile entities.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface ICertificateAuthorityProvider
{
  CaProviderKind Kind { get; }
  bool SupportsCertificateStatusRead { get; }

  /// <summary>
  /// ResolveCapabilities yields the CaProviderCapabilities value that both Supports and
  /// DescribeUnsupported take, together with the issuance requirements.
  /// </summary>
  CaProviderCapabilities ResolveCapabilities(CaProfileBackendEntity backend);

  bool Supports(IssuanceRequirements requirements, CaProviderCapabilities capabilities);

  string DescribeUnsupported(IssuanceRequirements requirements, CaProviderCapabilities capabilities);

  Task<CaIssuanceOutcome> IssueAsync(CaIssuanceRequest request, CaProfileBackendEntity backend, CaProfileEntity caProfile, CancellationToken ct = default);

  Task<CaCertificateStatusOutcome> GetCertificateStatusAsync(
    CaCertificateStatusRequest request,
    CaProfileBackendEntity backend,
    CaProfileEntity caProfile,
    CancellationToken ct = default);

  Task<CaRevocationOutcome> RevokeAsync(
    CaRevocationRequest request,
    CaProfileBackendEntity backend,
    CaProfileEntity caProfile,
    CancellationToken ct = default);
}
