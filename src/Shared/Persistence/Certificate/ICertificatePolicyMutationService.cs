/*
 * Declares CRUD for certificate policies and for grants that tie an agent group to a policy.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public interface ICertificatePolicyMutationService
{
  /// <summary>
  /// The six subject fields are optional and default to null, so callers may pass only the required
  /// name, match, key and CA arguments.
  /// </summary>
  Task<CertificatePolicyEntity> AddAsync(
    string name,
    CertificatePolicyActionKind allowedActions,
    string primaryDNSNameExact,
    string DNSNamePattern,
    Guid? idDNSDomain,
    bool wildcardAllowed,
    CertificateKeySourceKind keySource,
    CertificateKeyCustodyKind keyCustody,
    CertificateKeyAlgorithmKind keyAlgorithm,
    Guid? idCaProfile,
    string? subjectOrganization = null,
    string? subjectOrganizationalUnit = null,
    string? subjectLocality = null,
    string? subjectState = null,
    string? subjectCountry = null,
    string? subjectCommonName = null,
    CancellationToken ct = default);

  Task<CertificatePolicyEntity> GetAsync(Guid id, CancellationToken ct = default);
  Task<IReadOnlyList<CertificatePolicyEntity>> ListAsync(CancellationToken ct = default);

  /// <summary>
  /// UpdateAsync makes every field nullable. It pairs idCaProfile and idDNSDomain with the
  /// clearCaProfile and clearIdDNSDomain flags, so passing a null id and asking to clear are
  /// separate arguments. applyCsrSubjectDefaults defaults to false.
  /// </summary>
  Task<CertificatePolicyEntity> UpdateAsync(
    Guid id,
    string? name,
    string? description,
    bool? enabled,
    int? priority,
    CertificatePolicyActionKind? allowedActions,
    string? primaryDNSNameExact,
    string? DNSNamePattern,
    Guid? idDNSDomain,
    bool? wildcardAllowed,
    CertificateKeySourceKind? keySource,
    CertificateKeyCustodyKind? keyCustody,
    CertificateKeyAlgorithmKind? keyAlgorithm,
    Guid? idCaProfile,
    bool clearCaProfile,
    bool clearIdDNSDomain,
    string? subjectOrganization = null,
    string? subjectOrganizationalUnit = null,
    string? subjectLocality = null,
    string? subjectState = null,
    string? subjectCountry = null,
    string? subjectCommonName = null,
    bool applyCsrSubjectDefaults = false,
    CancellationToken ct = default);

  Task DeleteAsync(Guid id, CancellationToken ct = default);

  /// <summary>
  /// GrantAsync takes the agent group id before the policy id. RevokeGrantAsync takes the policy id
  /// first and then the grant id.
  /// </summary>
  Task GrantAsync(Guid agentGroupId, Guid policyId, CancellationToken ct = default);
  Task<IReadOnlyList<CertificatePolicyGrantEntity>> ListGrantsAsync(Guid policyId, CancellationToken ct = default);
  Task RevokeGrantAsync(Guid policyId, Guid grantId, CancellationToken ct = default);
}
