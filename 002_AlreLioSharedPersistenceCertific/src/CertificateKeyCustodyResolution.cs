using AlreLio.Shared.Keys;
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Merges Certificates feature and policy key-custody requirements (stricter tier wins).
/// </summary>
public static class CertificateKeyCustodyResolution
{
    /// <summary>
    /// Higher values are stricter.
    /// </summary>
    public static int RequirementStrictness(CertificateKeyCustodyKind requirement) => requirement switch
    {
        CertificateKeyCustodyKind.TpmPkcs11 => 5,
        CertificateKeyCustodyKind.RequireTpm => 4,
        CertificateKeyCustodyKind.TpmObject => 3,
        CertificateKeyCustodyKind.Software => 2,
        _ => 0,
    };

    /// <summary>
    /// Automatic on one side defers to the other side; only when both sides are Automatic does the
    /// merge pick RequireTpm.
    /// </summary>
    public static CertificateKeyCustodyKind MergeKeyCustodyRequirements(
        CertificateKeyCustodyKind catalogueKeyCustody,
        CertificateKeyCustodyKind policyKeyCustody)
    {
        if (catalogueKeyCustody == CertificateKeyCustodyKind.Automatic
            && policyKeyCustody == CertificateKeyCustodyKind.Automatic)
        {
            // Both sides left unspecified still yields a TPM requirement, not Software.
            return CertificateKeyCustodyKind.RequireTpm;
        }

        if (catalogueKeyCustody == CertificateKeyCustodyKind.Automatic)
        {
            return policyKeyCustody;
        }

        if (policyKeyCustody == CertificateKeyCustodyKind.Automatic)
        {
            return catalogueKeyCustody;
        }

        // Ties keep the catalogue value; any kind outside the ranked set scores 0 and loses to
        // every ranked kind.
        if (RequirementStrictness(catalogueKeyCustody) < RequirementStrictness(policyKeyCustody))
        {
            return policyKeyCustody;
        }

        return catalogueKeyCustody;
    }

    public static CertificateKeyCustodyKind ResolveEffectiveKeyCustody(
        CertificateKeyCustodyKind catalogueKeyCustody,
        CertificateKeyCustodyKind policyKeyCustody) =>
        MergeKeyCustodyRequirements(catalogueKeyCustody, policyKeyCustody);

    /// <summary>
    /// Whether the agent key custody tier satisfies the effective certificate key-custody requirement.
    /// </summary>
    public static bool AgentTierSatisfiesRequirement(
        AgentKeyCustodyKind agentTier,
        CertificateKeyCustodyKind requirement)
    {
        // RequireTpm and Software accept any agent tier here; only TpmPkcs11 and TpmObject
        // restrict which tiers pass.
        return requirement switch
        {
            CertificateKeyCustodyKind.Automatic => true,
            CertificateKeyCustodyKind.RequireTpm => true,
            CertificateKeyCustodyKind.TpmPkcs11 => agentTier == AgentKeyCustodyKind.TpmPkcs11,
            CertificateKeyCustodyKind.TpmObject => agentTier is AgentKeyCustodyKind.TpmObject
                or AgentKeyCustodyKind.TpmPkcs11,
            CertificateKeyCustodyKind.Software => true,
            _ => true,
        };
    }

    /// <summary>
    /// Automatic and RequireTpm are excluded, so these requirements skip the strict hub check.
    /// </summary>
    public static bool RequiresStrictHubKeyCustodyCheck(CertificateKeyCustodyKind requirement) =>
        requirement is CertificateKeyCustodyKind.Software
            or CertificateKeyCustodyKind.TpmObject
            or CertificateKeyCustodyKind.TpmPkcs11;

    /// <summary>
    /// Hardware tiers that may use TPM object import/generate (OpenSSL or PKCS#11).
    /// </summary>
    public static bool AllowsTpmObjectTier(CertificateKeyCustodyKind requirement) =>
        requirement is CertificateKeyCustodyKind.TpmPkcs11 or CertificateKeyCustodyKind.RequireTpm;

    /// <summary>
    /// Any tier other than the two TPM tiers counts as 1, so unknown tiers rank with Software.
    /// </summary>
    public static int TierStrength(AgentKeyCustodyKind tier) => tier switch
    {
        AgentKeyCustodyKind.TpmPkcs11 => 3,
        AgentKeyCustodyKind.TpmObject => 2,
        _ => 1,
    };

    /// <summary>
    /// Picks the agent tier for the minimum key custody requirement from the TPM capabilities available.
    /// Falls back to software when no suitable TPM handle is available.
    /// </summary>
    public static AgentKeyCustodyKind SelectBestAvailableTierForMinimum(
        CertificateKeyCustodyKind minimum,
        bool tpmPkcs11Available,
        bool tpmSealAvailable)
    {
        // A seal handle alone counts as TPM availability for the TpmObject tier.
        var anyTpmHandle = tpmPkcs11Available || tpmSealAvailable;

        // Software with any TPM handle is upgraded to TpmObject; a TpmPkcs11 minimum without
        // PKCS#11 falls to Software, which then fails AgentTierSatisfiesRequirement.
        return minimum switch
        {
            CertificateKeyCustodyKind.TpmPkcs11 when tpmPkcs11Available => AgentKeyCustodyKind.TpmPkcs11,
            CertificateKeyCustodyKind.RequireTpm when tpmPkcs11Available => AgentKeyCustodyKind.TpmPkcs11,
            CertificateKeyCustodyKind.RequireTpm when anyTpmHandle => AgentKeyCustodyKind.TpmObject,
            CertificateKeyCustodyKind.TpmObject when anyTpmHandle => AgentKeyCustodyKind.TpmObject,
            CertificateKeyCustodyKind.Software when anyTpmHandle => AgentKeyCustodyKind.TpmObject,
            _ => AgentKeyCustodyKind.Software,
        };
    }

    public static AgentKeyCustodyKind? ResolveAgentTierForRequirement(
        CertificateKeyCustodyKind requirement,
        bool tpmPkcs11Available,
        bool tpmSealAvailable)
    {
        // RequireTpm and Automatic return null here, meaning no fixed tier is resolved for them.
        if (requirement is CertificateKeyCustodyKind.RequireTpm or CertificateKeyCustodyKind.Automatic)
        {
            return null;
        }

        var tier = SelectBestAvailableTierForMinimum(requirement, tpmPkcs11Available, tpmSealAvailable);
        // Null when the best available tier still misses the requirement, e.g. TpmPkcs11 required
        // with tpmPkcs11Available false.
        return AgentTierSatisfiesRequirement(tier, requirement) ? tier : null;
    }

    public static bool TpmPkcs11ObjectTierSupportsKeyAlgorithm(CertificateKeyAlgorithmKind algorithm)
    {
        // Automatic is treated as Rsa2048, so it counts as supported.
        if (algorithm is CertificateKeyAlgorithmKind.Automatic or CertificateKeyAlgorithmKind.Rsa2048)
        {
            algorithm = CertificateKeyAlgorithmKind.Rsa2048;
        }

        return algorithm is CertificateKeyAlgorithmKind.Rsa2048 or CertificateKeyAlgorithmKind.Rsa3072;
    }

    /// <summary>
    /// Client-supplied CSRs satisfy key custody unless TPM PKCS#11 is required and the key algorithm
    /// is not supported by the TPM PKCS#11 object tier.
    /// </summary>
    public static bool ClientSuppliedIssueSatisfiesKeyCustody(
        CertificateKeyCustodyKind effectiveRequirement,
        CertificateKeyAlgorithmKind keyAlgorithm) =>
        effectiveRequirement != CertificateKeyCustodyKind.TpmPkcs11
        || TpmPkcs11ObjectTierSupportsKeyAlgorithm(keyAlgorithm);
}
