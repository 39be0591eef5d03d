/*
 * Runs an ordered chain of issuance checks for one agent and subject. It returns either the policy
 * decision with no denial, or a denial that pairs agent-facing text with an operator-facing
 * reason. The first failing check ends the chain, in this order: missing name, catalogue
 * decommission, no active grants, unmanaged DNS domain, policy denial, then key source, key
 * algorithm and key custody alignment between the catalogue entry and the policy decision. One
 * database context per call serves the decommission, grant and agent lookups, while the
 * unmanaged-domain check receives the factory itself. Policy deny strings are turned into operator
 * guidance by substring matching, and that mapping is also public.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Keys;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;
using Microsoft.EntityFrameworkCore;

namespace AlreLio.Data.Persistence.Certificate;

/// <summary>
/// Authorizes ACME issuance requests by composing catalogue decommission checks, policy evaluation, key source/algorithm/custody alignment, and agent capability probes.
/// </summary>
public static class CertificateIssueAuthorizationEvaluator
{
    /// <summary>Evaluates whether the agent may request issuance for the given subject.</summary>
    public static async Task<(PolicyDecision? Decision, CertificateIssueDenial? Denial)> EvaluateIssueAsync(
        Guid clientId,
        AppConfig config,
        IDbContextFactory<AlreLio.Data.AlreLioDbContext> dbFactory,
        IPolicyEvaluator policy,
        CertificateSubjectRequest subject,
        bool allowAgentReprovisionAfterCatalogueRemoval = false,
        CancellationToken ct = default)
    {
        // A blank or whitespace-only name is rejected before any database context is created, so
        // this path does no database work.
        if (string.IsNullOrWhiteSpace(subject.PrimaryDNSName))
            return (null, new CertificateIssueDenial("PrimaryDNSName is required.", "PrimaryDNSName is required."));

        await using var db = await dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);

        // Callers that pass true skip the decommission lookup, so a subject removed from the
        // catalogue can be issued again.
        if (!allowAgentReprovisionAfterCatalogueRemoval)
        {
            var removedFromCatalogue = await CatalogueDecommissionQuery.IsDecommissionedAsync(db, subject.PrimaryDNSName, ct).ConfigureAwait(false);
            if (removedFromCatalogue)
            {
                return (null, new CertificateIssueDenial(
                    "Issuance is not available because this certificate was removed from the catalogue.",
                    "Certificate was removed from the catalogue. Create it again in Certificates before issuing."));
            }
        }

        // The current UTC time is read once here to judge grants. Any single active grant passes
        // this gate; whether that grant covers this name is left to the policy evaluation below.
        var nowForGrants = DateTime.UtcNow;
        var hasActiveGrant = await CertificatePolicyGrantQuery.ActiveGrantsForAgent(db, clientId, nowForGrants)
            .AnyAsync(ct).ConfigureAwait(false);
        if (!hasActiveGrant)
        {
            return (null, new CertificateIssueDenial(
                "Issuance is not allowed. No policy grants this agent permission for this certificate name.",
                "This agent has no active policy grants. Open Policies, select a policy, and grant it to an agent group that includes this agent."));
        }

        // A null result means the domain check passed. Any returned text becomes the operator
        // reason, while the agent sees the same generic grant message used for policy denials.
        var unmanagedDomainDeny = await CertificateIssuancePrerequisiteChecker
            .TryGetUnmanagedDNSDomainDenyReasonAsync(config, dbFactory, subject.PrimaryDNSName, ct).ConfigureAwait(false);
        if (unmanagedDomainDeny is not null)
        {
            return (null, new CertificateIssueDenial(
                "Issuance is not allowed. No policy grants this agent permission for this certificate name.",
                unmanagedDomainDeny));
        }

        // The decision's KeySource, KeyAlgorithm and KeyCustody drive the alignment checks that
        // follow, so those checks can only run after this call.
        var decision = await policy.EvaluateAsync(clientId, CertificatePolicyActionKind.Issue, subject, ct).ConfigureAwait(false);
        if (!decision.Allowed)
        {
            var operatorReason = MapPolicyDenyToOperatorReason(decision.DenyReason, subject.PrimaryDNSName);
            return (null, new CertificateIssueDenial("Issuance is not allowed. No policy grants this agent permission for this certificate name.", operatorReason));
        }

        // A null result means there is no catalogue entry for the name, and the key source check
        // below is then skipped entirely.
        var catalogueCert = config.FindEffectiveTlsCertificate(subject.PrimaryDNSName);
        // Two explicit key sources must agree. If either side is Either, the check is
        // skipped. For example, a catalogue entry with Either passes whatever source the
        // policy names.
        if (catalogueCert is not null
            && catalogueCert.KeySource != CertificateKeySourceKind.Either
            && decision.KeySource != CertificateKeySourceKind.Either
            && catalogueCert.KeySource != decision.KeySource)
        {
            return (null, new CertificateIssueDenial(
                "Issuance is not allowed. The policy key source conflicts with the certificate configuration.",
                CertificateIssueDenialMessages.OperatorKeySourceConflict(decision.KeySource, catalogueCert.KeySource)));
        }

        // With no catalogue entry, the algorithm falls back to Either. The conflict check then
        // compares the policy's algorithm against Either.
        var catalogueKeyAlgorithm = catalogueCert?.KeyAlgorithm ?? CertificateKeyAlgorithmKind.Either;
        if (CertificateKeyAlgorithmResolution.CatalogueAndPolicyKeyAlgorithmConflict(catalogueKeyAlgorithm, decision.KeyAlgorithm))
        {
            return (null, new CertificateIssueDenial(
                "Issuance is not allowed. The requested key algorithm conflicts with the certificate configuration.",
                CertificateIssueDenialMessages.OperatorKeyAlgorithmConflict(decision.KeyAlgorithm, catalogueKeyAlgorithm)));
        }

        // As with the algorithm, a missing catalogue entry yields Either on the catalogue side,
        // and the effective custody is resolved from that and the policy's custody.
        var catalogueKeyCustody = catalogueCert?.KeyCustody ?? CertificateKeyCustodyKind.Either;
        var effectiveCustody = CertificateKeyCustodyResolution.ResolveEffectiveKeyCustody(catalogueKeyCustody, decision.KeyCustody);
        // The agent row is read only when the effective custody needs the strict check. If the row
        // is missing, both TPM flags default to false, and a null tier from the resolver denies
        // issuance.
        if (CertificateKeyCustodyResolution.RequiresStrictHubKeyCustodyCheck(effectiveCustody))
        {
            var agentRow = await db.Agents.AsNoTracking().FirstOrDefaultAsync(a => a.Id == clientId, ct).ConfigureAwait(false);
            var tpmPkcs11Reported = agentRow?.TpmPkcs11ReportedAvailable ?? false;
            var tpmSealReported = agentRow?.TpmSealReportedAvailable ?? false;
            var resolvedTier = CertificateKeyCustodyResolution.ResolveAgentTierForRequirement(effectiveCustody, tpmPkcs11Reported, tpmSealReported);
            if (resolvedTier is null)
            {
                return (null, new CertificateIssueDenial(
                    "Issuance is not allowed. This agent cannot meet the required key custody tier.",
                    CertificateIssueDenialMessages.OperatorKeyCustodyCapabilityInsufficient(effectiveCustody)));
            }
        }

        // On success the decision is returned so the caller can use its resolved key settings.
        return (decision, null);
    }

    /// <summary>Maps a policy deny reason to the operator-facing failure reason.</summary>
    public static string ToOperatorDenyReason(string? denyReason, string primaryDNSName)
        => MapPolicyDenyToOperatorReason(denyReason, primaryDNSName);

    /// <summary>
    /// The checks run in order, the first matching substring wins, and case is ignored. Blank
    /// reasons fall back to the scope mismatch message, and unrecognised reasons pass through
    /// unchanged. For example, a reason containing "No granted policy matches" becomes the scope
    /// mismatch text for this name.
    /// </summary>
    private static string MapPolicyDenyToOperatorReason(string? denyReason, string primaryDNSName)
    {
        if (string.IsNullOrWhiteSpace(denyReason))
            return CertificateIssueDenialMessages.OperatorScopeMismatch(primaryDNSName, CertificatePolicyActionKind.Issue);

        if (denyReason.Contains("no active policy grants", StringComparison.OrdinalIgnoreCase))
            return "This agent has no active policy grants. Open Policies, select a policy, and grant it to an agent group that includes this agent.";

        if (denyReason.Contains("allow \"issue\"", StringComparison.OrdinalIgnoreCase))
            return CertificateIssueDenialMessages.OperatorActionNotAllowed(CertificatePolicyActionKind.Issue);

        if (denyReason.Contains("No granted policy matches", StringComparison.OrdinalIgnoreCase))
            return CertificateIssueDenialMessages.OperatorScopeMismatch(primaryDNSName, CertificatePolicyActionKind.Issue);

        return denyReason;
    }
}
