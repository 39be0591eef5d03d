using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Catalogue hard constraint (<see cref="Catalogue.CertificateEntity.KeyAlgorithm"/>) and policy default (<see cref="CertificatePolicyEntity.KeyAlgorithm"/>)
/// merge to an <b>effective</b> algorithm when using a policy preset. <b>Either</b> is “no constraint” and never distinguishes
/// crypto families; agent preference and request must align with the effective constraint.
/// </summary>
public static class CertificateKeyAlgorithmResolution
{
    /// <summary>
    /// The catalogue wins whenever it is concrete. For example, catalogue RSA4096 with policy
    /// ECDSAP256 gives RSA4096, and Either with ECDSAP256 gives ECDSAP256. Use
    /// CatalogueAndPolicyKeyAlgorithmConflict to detect a mismatch.
    /// </summary>
    public static CertificateKeyAlgorithmKind ResolveEffectiveKeyAlgorithm(CertificateKeyAlgorithmKind catalogueKeyAlgorithm, CertificateKeyAlgorithmKind policyKeyAlgorithm)
    {
        if (catalogueKeyAlgorithm == CertificateKeyAlgorithmKind.Either)
        {
            return policyKeyAlgorithm == CertificateKeyAlgorithmKind.Either
                ? CertificateKeyAlgorithmKind.Either
                : policyKeyAlgorithm;
        }

        return catalogueKeyAlgorithm;
    }

    /// <summary>
    /// Key algorithm for issue: the effective catalogue∩policy constraint when concrete, otherwise the agent preference (which may be “either”).
    /// </summary>
    public static CertificateKeyAlgorithmKind ResolveIssueKeyAlgorithm(CertificateKeyAlgorithmKind agentPreference, CertificateKeyAlgorithmKind effectiveKeyAlgorithm)
    {
        // The agent preference is used only when the effective constraint is Either. A concrete
        // effective value overrides the agent.
        if (effectiveKeyAlgorithm == CertificateKeyAlgorithmKind.Either)
        {
            return agentPreference == CertificateKeyAlgorithmKind.Either
                ? CertificateKeyAlgorithmKind.Either
                : agentPreference;
        }

        return effectiveKeyAlgorithm;
    }

    /// <summary>
    /// Supplier key generation (no CSR): some request or agent or effective resolves to a concrete algorithm.
    /// Does not consult the optional policy default preset.
    /// </summary>
    public static CertificateKeyAlgorithmKind ResolveGenerationKeyAlgorithm(CertificateKeyAlgorithmKind requestOrAgentAlgorithm, CertificateKeyAlgorithmKind effectiveKeyAlgorithm) =>
        ResolveGenerationKeyAlgorithm(requestOrAgentAlgorithm, effectiveKeyAlgorithm, CertificateKeyAlgorithmKind.Either);

    /// <summary>
    /// Supplier key generation: best of request/agent/effective hint, then a concrete <paramref name="policyKeyAlgorithm"/> default.
    /// </summary>
    public static CertificateKeyAlgorithmKind ResolveGenerationKeyAlgorithm(
        CertificateKeyAlgorithmKind requestOrAgentAlgorithm,
        CertificateKeyAlgorithmKind effectiveKeyAlgorithm,
        CertificateKeyAlgorithmKind policyKeyAlgorithm)
    {
        // Order of precedence is request or agent first, then effective, then the policy default.
        // The first value that is not Either wins.
        CertificateKeyAlgorithmKind algorithm = requestOrAgentAlgorithm == CertificateKeyAlgorithmKind.Either
            ? effectiveKeyAlgorithm == CertificateKeyAlgorithmKind.Either ? policyKeyAlgorithm : effectiveKeyAlgorithm
            : requestOrAgentAlgorithm;
        // When all inputs are Either, generation still needs a concrete algorithm, so RSA2048 is
        // the fallback. The result is therefore never Either.
        if (algorithm == CertificateKeyAlgorithmKind.Either)
        {
            return CertificateKeyAlgorithmKind.RSA2048;
        }

        return algorithm;
    }

    /// <summary>
    /// CSR, local key, or supplier generation is allowed when the request names <b>Either</b>, the effective set is <b>Either</b> (unconstrained),
    /// or the request matches the single effective concrete algorithm.
    /// </summary>
    public static bool RequestSatisfiesEffectiveKeyAlgorithm(CertificateKeyAlgorithmKind requestKeyAlgorithm, CertificateKeyAlgorithmKind effectiveKeyAlgorithm) =>
        effectiveKeyAlgorithm == CertificateKeyAlgorithmKind.Either
        || requestKeyAlgorithm == CertificateKeyAlgorithmKind.Either
        || requestKeyAlgorithm == effectiveKeyAlgorithm;

    /// <summary>
    /// When both catalogue and a non-null policy name set concrete (non-Either) kinds, <b>if they differ</b>, policy must
    /// not substitute a different family. Equal kinds do not conflict. <b>Either</b> on either side never conflicts.
    /// </summary>
    public static bool CatalogueAndPolicyKeyAlgorithmConflict(CertificateKeyAlgorithmKind catalogueKeyAlgorithm, CertificateKeyAlgorithmKind policyKeyAlgorithm) =>
        catalogueKeyAlgorithm != CertificateKeyAlgorithmKind.Either
        && policyKeyAlgorithm != CertificateKeyAlgorithmKind.Either
        && catalogueKeyAlgorithm != policyKeyAlgorithm;
}
