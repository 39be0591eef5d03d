/*
 * Result of a policy evaluation: whether issuance is allowed, why not, and which policy, domain,
 * CA profile, key settings and CSR subject defaults apply. Key source and custody default to
 * Either, whereas KeyAlgorithm takes the enum's default value.
 */
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

public sealed class PolicyDecision
{
    public bool Allowed { get;  init; }
    public string? DenyReason { get; init; }
    public Guid? MatchedPolicyId { get; init; }
    public Guid? IdDNSDomain { get; init; }
    public Guid? CaProfileId { get; init; }
    public CertificateKeySourceKind KeySource { get; init; } = CertificateKeySourceKind.Either;
    public CertificateKeyCustodyKind KeyCustody { get; init; } = CertificateKeyCustodyKind.Either;
    public CertificateKeyAlgorithmKind KeyAlgorithm { get; init; }
    public CsrSubjectDefaults? CsrSubjectDefaults { get; init; }
}
