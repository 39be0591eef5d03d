/*
 * Holds the text shown when certificate issuance is denied, in two voices. The agent-facing
 * constants are fixed sentences that carry no policy or certificate values. The operator-facing
 * methods put the conflicting values into the text and add a hint on what to change. FormatAction
 * turns a policy action into a lowercase verb for the operator texts that name an action.
 */
using AlreLio.Shared.Persistence.Catalogue;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Short agent-facing and operator-facing text for certificate issue denial reasons.
/// </summary>
public static class CertificateIssueDenialMessages
{
    /// <summary>
    /// Every agent text starts with "Issuance is not allowed." followed by one short reason, so
    /// callers can return it as is without inserting values.
    /// </summary>
    public const string AgentNoPolicyMatch =
        "Issuance is not allowed. No policy grants this agent permission for this certificate name.";

    public const string AgentOwnedByAnotherAgent =
        "Issuance is not allowed. Another agent already manages this certificate name.";

    public const string AgentKeySourceConflict =
        "Issuance is not allowed. The policy key source conflicts with the certificate configuration.";

    public const string AgentKeyCustodyConflict =
        "Issuance is not allowed. The policy key custody conflicts with the certificate configuration.";

    public const string AgentKeyCustodyCapabilityInsufficient =
        "Issuance is not allowed. This agent cannot meet the required key custody tier.";

    public const string AgentTpmRequiredKeyAlgorithmUnsupported =
        "Issuance is not allowed. TPM required key custody cannot store this key algorithm on the agent.";

    public const string AgentKeyAlgorithmConflict =
        "Issuance is not allowed. The requested key algorithm conflicts with the certificate configuration.";

    public const string AgentKeyAlgorithmMismatch =
        "Issuance is not allowed. The requested key algorithm does not match the required key algorithm.";

    public const string AgentCsrKeyAlgorithmMismatch =
        "Issuance is not allowed. The CSR key type does not match the required key algorithm.";

    /// <summary>
    /// Unlike the agent version, this text spells out that either a deployable issued certificate
    /// or an in-progress issuance for the DNS name counts as ownership by another agent.
    /// </summary>
    public const string OperatorOwnedByAnotherAgent =
        "Another agent already holds a deployable issued certificate or has an in-progress issuance for this DNS name.";

    /// <summary>
    /// Takes no arguments: it describes an agent with no grants at all, before any action or scope
    /// matching can apply.
    /// </summary>
    public const string OperatorNoActiveGrants =
        "This agent has no active policy grants. Open Policies, select a policy, and grant it to an agent group that includes this agent.";

    /// <summary>
    /// Enum values are interpolated through their default ToString, so a defined member shows its
    /// member name and an undefined numeric value shows as the number.
    /// </summary>
    public static string OperatorKeySourceConflict(
        CertificateKeySourceKind policyKeySource,
        CertificateKeySourceKind certificateKeySource)
    {
        return
            $"Issuance is denied because the policy key source ({policyKeySource}) conflicts with the certificate key source ({certificateKeySource}). " +
            "Update the policy or the certificate configuration so they match.";
    }

    public static string OperatorKeyCustodyConflict(
        CertificateKeyCustodyKind policyKeyCustody,
        CertificateKeyCustodyKind certificateKeyCustody)
    {
        return
            $"Issuance is denied because the policy key custody ({policyKeyCustody}) conflicts with the certificate key custody ({certificateKeyCustody}). " +
            "Update the policy or the certificate configuration so they match.";
    }

    /// <summary>
    /// Only the required tier appears in the text; the agent's actual capability is not passed in,
    /// which is why the hint suggests refreshing agent status.
    /// </summary>
    public static string OperatorKeyCustodyCapabilityInsufficient(
        CertificateKeyCustodyKind requiredKeyCustody)
    {
        return
            $"Issuance is denied because this agent cannot meet the required key custody tier ({requiredKeyCustody}). " +
            "Refresh agent status from the agent or adjust the policy and certificate configuration.";
    }

    /// <summary>
    /// The suggested algorithms and the tpm_preferred example are fixed text, not derived from
    /// keyAlgorithm, so the hint reads the same whatever algorithm is passed.
    /// </summary>
    public static string OperatorTpmRequiredKeyAlgorithmUnsupported(CertificateKeyAlgorithmKind keyAlgorithm)
    {
        return
            $"Issuance is denied because TPM required key custody needs a TPM PKCS#11 object, but {keyAlgorithm} cannot be stored in that tier. " +
            "Use RSA 2048 or RSA 4096, or lower the key custody requirement (for example tpm_preferred).";
    }

    public static string OperatorKeyAlgorithmConflict(
        CertificateKeyAlgorithmKind policyKeyAlgorithm,
        CertificateKeyAlgorithmKind certificateKeyAlgorithm)
    {
        return
            $"Issuance is denied because the policy key algorithm ({policyKeyAlgorithm}) conflicts with the certificate key algorithm ({certificateKeyAlgorithm}). " +
            "Update the policy or the certificate configuration so they match.";
    }

    /// <summary>
    /// Both arguments use the same enum, so swapping them compiles but reverses the meaning of the
    /// message.
    /// </summary>
    public static string OperatorKeyAlgorithmMismatch(
        CertificateKeyAlgorithmKind requestedKeyAlgorithm,
        CertificateKeyAlgorithmKind requiredKeyAlgorithm)
    {
        return
            $"Issuance is denied because the requested key algorithm ({requestedKeyAlgorithm}) does not match the required key algorithm ({requiredKeyAlgorithm}). " +
            "Update the agent configuration or adjust the certificate and policy settings.";
    }

    /// <summary>
    /// Only the required algorithm is shown, because the algorithm found in the CSR is not passed
    /// in.
    /// </summary>
    public static string OperatorCsrKeyAlgorithmMismatch(CertificateKeyAlgorithmKind requiredKeyAlgorithm)
    {
        return
            $"Issuance is denied because the CSR key type does not match the required key algorithm ({requiredKeyAlgorithm}). " +
            "Submit a CSR generated with the required algorithm.";
    }

    /// <summary>
    /// The action verb is wrapped in escaped double quotes, for example Download gives: None of the
    /// policies granted to this agent allow "download".
    /// </summary>
    public static string OperatorActionNotAllowed(CertificatePolicyActionKind action)
    {
        return $"None of the policies granted to this agent allow \"{FormatAction(action)}\". " +
               "Edit a granted policy to include that action, or grant a different policy to an agent group that includes this agent.";
    }

    /// <summary>
    /// primaryDNSName is inserted verbatim between quotes; a null string interpolates as empty,
    /// giving "". For "a.test" with Renew the first sentence is: No granted policy matches "a.test"
    /// for renew.
    /// </summary>
    public static string OperatorScopeMismatch(string primaryDNSName, CertificatePolicyActionKind action)
    {
        return $"No granted policy matches \"{primaryDNSName}\" for {FormatAction(action)}. " +
               "Check policy scope (exact DNS name, name pattern, or DNS domain) and that the correct policy is granted to an agent group that includes this agent.";
    }

    /// <summary>
    /// The discard arm catches every other value, including any other member and undefined casts,
    /// so the sentence still reads naturally instead of showing a raw enum name.
    /// </summary>
    private static string FormatAction(CertificatePolicyActionKind action) =>
        action switch
        {
            CertificatePolicyActionKind.Issue => "issue",
            CertificatePolicyActionKind.Download => "download",
            CertificatePolicyActionKind.Renew => "renew",
            _ => "this action"
        };
}
