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
        CertificateKeyCustodyKind.TpmRequired => 5,
        CertificateKeyCustodyKind.TpmPreferred => 4,
        CertificateKeyCustodyKind.TpmWrappedDisk => 3,
        CertificateKeyCustodyKind.SoftwareSealed => 2,
        _ => 0,
    };

    /// <summary>
    /// Either on one side defers to the other side; only when both sides are Either does the
    /// merge pick TpmPreferred.
    /// </summary>
    public static CertificateKeyCustodyKind MergeKeyCustodyRequirements(
        CertificateKeyCustodyKind catalogueKeyCustody,
        CertificateKeyCustodyKind policyKeyCustody)
    {
        if (catalogueKeyCustody == CertificateKeyCustodyKind.Either
            && policyKeyCustody == CertificateKeyCustodyKind.Either)
        {
            // Both sides left unspecified still yields a TPM preference, not SoftwareSealed.
            return CertificateKeyCustodyKind.TpmPreferred;
        }

        if (catalogueKeyCustody == CertificateKeyCustodyKind.Either)
        {
            return policyKeyCustody;
        }

        if (policyKeyCustody == CertificateKeyCustodyKind.Either)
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
        // TpmPreferred and SoftwareSealed accept any agent tier here; only TpmRequired and
        // TpmWrappedDisk restrict which tiers pass.
        return requirement switch
        {
            CertificateKeyCustodyKind.Either => true,
            CertificateKeyCustodyKind.TpmPreferred => true,
            CertificateKeyCustodyKind.TpmRequired => agentTier == AgentKeyCustodyKind.Tpm,
            CertificateKeyCustodyKind.TpmWrappedDisk => agentTier is AgentKeyCustodyKind.TpmWrappedDisk
                or AgentKeyCustodyKind.Tpm,
            CertificateKeyCustodyKind.SoftwareSealed => true,
            _ => true,
        };
    }

    /// <summary>
    /// Either and TpmPreferred are excluded, so these requirements skip the strict hub check.
    /// </summary>
    public static bool RequiresStrictHubKeyCustodyCheck(CertificateKeyCustodyKind requirement) =>
        requirement is CertificateKeyCustodyKind.SoftwareSealed
            or CertificateKeyCustodyKind.TpmWrappedDisk
            or CertificateKeyCustodyKind.TpmRequired;

    /// <summary>
    /// Hardware tiers that the TPM object tier (TpmWrappedDisk) satisfies.
    /// </summary>
    public static bool AllowsTpmObjectTier(CertificateKeyCustodyKind requirement) =>
        requirement is CertificateKeyCustodyKind.TpmWrappedDisk or CertificateKeyCustodyKind.TpmPreferred;

    /// <summary>
    /// Any tier other than the two TPM tiers counts as 1, so unknown tiers rank with SoftwareSealed.
    /// </summary>
    public static int TierStrength(AgentKeyCustodyKind tier) => tier switch
    {
        AgentKeyCustodyKind.Tpm => 3,
        AgentKeyCustodyKind.TpmWrappedDisk => 2,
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
        // A seal handle alone counts as TPM availability for the TpmWrappedDisk tier.
        var anyTpmHandle = tpmPkcs11Available || tpmSealAvailable;

        // SoftwareSealed with any TPM handle is upgraded to TpmWrappedDisk; a TpmRequired minimum
        // without PKCS#11 falls to SoftwareSealed, which then fails AgentTierSatisfiesRequirement.
        return minimum switch
        {
            CertificateKeyCustodyKind.TpmRequired when tpmPkcs11Available => AgentKeyCustodyKind.Tpm,
            CertificateKeyCustodyKind.TpmPreferred when tpmPkcs11Available => AgentKeyCustodyKind.Tpm,
            CertificateKeyCustodyKind.TpmPreferred when anyTpmHandle => AgentKeyCustodyKind.TpmWrappedDisk,
            CertificateKeyCustodyKind.TpmWrappedDisk when anyTpmHandle => AgentKeyCustodyKind.TpmWrappedDisk,
            CertificateKeyCustodyKind.SoftwareSealed when anyTpmHandle => AgentKeyCustodyKind.TpmWrappedDisk,
            _ => AgentKeyCustodyKind.SoftwareSealed,
        };
    }

    public static AgentKeyCustodyKind? ResolveAgentTierForRequirement(
        CertificateKeyCustodyKind requirement,
        bool tpmPkcs11Available,
        bool tpmSealAvailable)
    {
        // TpmPreferred and Either return null here, meaning no fixed tier is resolved for them.
        if (requirement is CertificateKeyCustodyKind.TpmPreferred or CertificateKeyCustodyKind.Either)
        {
            return null;
        }

        var tier = SelectBestAvailableTierForMinimum(requirement, tpmPkcs11Available, tpmSealAvailable);
        // Null when the best available tier still misses the requirement, e.g. TpmRequired with
        // tpmPkcs11Available false.
        return AgentTierSatisfiesRequirement(tier, requirement) ? tier : null;
    }

    public static bool TpmPkcs11ObjectTierSupportsKeyAlgorithm(CertificateKeyAlgorithmKind algorithm)
    {
        // Either is treated as Rsa2048, so it counts as supported.
        if (algorithm is CertificateKeyAlgorithmKind.Either or CertificateKeyAlgorithmKind.Rsa2048)
        {
            algorithm = CertificateKeyAlgorithmKind.Rsa2048;
        }

        return algorithm is CertificateKeyAlgorithmKind.Rsa2048;
    }

    /// <summary>
    /// Client-supplied CSRs satisfy key custody unless TPM PKCS#11 is required and the key algorithm
    /// is not supported by the TPM PKCS#11 object tier.
    /// </summary>
    public static bool ClientSuppliedIssueSatisfiesKeyCustody(
        CertificateKeyCustodyKind effectiveRequirement,
        CertificateKeyAlgorithmKind keyAlgorithm) =>
        effectiveRequirement != CertificateKeyCustodyKind.TpmRequired
        || TpmPkcs11ObjectTierSupportsKeyAlgorithm(keyAlgorithm);
}
