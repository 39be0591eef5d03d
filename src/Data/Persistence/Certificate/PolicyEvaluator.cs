/*
 * Decides whether an agent, identified by client id, may perform a certificate action on a DNS
 * name, and lists the certificate bundles that agent may download. Both paths load the agent's
 * active policy grants joined to enabled, non-deleted policies, then test each policy's scope with
 * MatchesSubject. EvaluateAsync keeps the policies that allow the requested action and approves
 * with the first one, in descending priority, whose scope fits the subject. The download listing
 * takes the agent's material rows, looks up each name's DNS domain from managed certificates, and
 * keeps rows that at least one download-capable policy matches. Each public call opens and
 * disposes its own DbContext from the factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using AlreLio.Shared.Certificate;
using AlreLio.Shared.Persistence.Catalogue;
using AlreLio.Shared.Persistence.Certificate;

namespace AlreLio.Data.Persistence.Certificate;

public sealed class PolicyEvaluator : IPolicyEvaluator
{
    /// <summary>
    /// The factory gives each call a short-lived context, so no context is held between calls.
    /// </summary>
    private readonly IDbContextFactory<AlreLioDbContext> _dbFactory;

    public PolicyEvaluator(IDbContextFactory<AlreLioDbContext> dbFactory) => _dbFactory = dbFactory;

    public async Task<PolicyDecision> EvaluateAsync(
        Guid clientId,
        CertificatePolicyActionKind action,
        CertificateSubjectRequest subject,
        CancellationToken ct = default)
    {
        // None has no bits, so the flags test below would pass for every policy; this early return
        // stops an empty request from being approved.
        if (action == CertificatePolicyActionKind.None)
            return Deny("No action requested.");

        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        // The UTC time passed to ActiveGrantsForAgent as the reference for which grants count as
        // active.
        var now = DateTime.UtcNow;
        // Highest priority comes first, and the loop below returns at the first scope match, so
        // the highest-priority matching policy wins. Policies with equal priority have no further
        // ordering.
        var grantedPolicies = await CertificatePolicyGrantQuery.ActiveGrantsForAgent(db, clientId, now)
            .Join(db.CertificatePolicies.AsNoTracking().Where(p => p.Enabled && p.DeletedAt == null),
                g => g.IdCertificatePolicy,
                p => p.Id,
                (g, p) => p)
            .OrderByDescending(p => p.Priority)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        if (grantedPolicies.Count == 0)
            return Deny("This agent has no active policy grants. Open Policies, select a policy, and grant it to an agent group that includes this agent.");

        // AllowedActions is a flags value. A policy is kept only if it allows every bit of the
        // requested action, so a combined request needs a policy that allows all of its parts.
        var actionMatches = grantedPolicies.Where(p => (p.AllowedActions & action) == action).ToList();
        if (actionMatches.Count == 0)
        {
            var actionName = FormatAction(action);
            return Deny($"None of the policies granted to this agent allow \"{actionName}\". Edit a granted policy to include that action, or grant a different policy to an agent group that includes this agent.");
        }

        // Policies are tried in priority order, and the first whose scope fits decides.
        foreach (var policy in actionMatches)
        {
            if (!MatchesSubject(policy, subject))
                continue;

            // The matched policy's domain, CA profile, key settings and CSR defaults are copied
            // into the approval.
            return new PolicyDecision
            {
                Allowed = true,
                MatchedPolicyId = policy.Id,
                IdDNSDomain = policy.IdDNSDomain,
                CaProfileId = policy.IdCaProfile,
                KeySource = policy.KeySource,
                KeyCustody = policy.KeyCustody,
                KeyAlgorithm = policy.KeyAlgorithm,
                CsrSubjectDefaults = CsrSubjectDefaults.FromPolicy(policy),
            };
        }

        return Deny(
            $"No granted policy matches \"{subject.PrimaryDNSName}\" for {FormatAction(action)}. " +
            "Check policy scope (exact DNS name, name pattern, or DNS domain) and that the correct policy is granted to an agent group that includes this agent.");
    }

    public async Task<IReadOnlyList<string>> ListDownloadablePrimaryDNSNamesAsync(
        Guid clientId,
        CancellationToken ct = default)
    {
        // Names come from the bundle list, so they pass the same policy filtering as the bundles.
        var bundles = await ListDownloadableBundlesAsync(clientId, ct).ConfigureAwait(false);
        return bundles.Select(b => b.PrimaryDNSName).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<IReadOnlyList<DownloadableCertificateBundle>> ListDownloadableBundlesAsync(
        Guid clientId,
        CancellationToken ct = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct).ConfigureAwait(false);
        var downloadPolicies = await LoadDownloadPoliciesAsync(db, clientId, ct).ConfigureAwait(false);
        // Without a download-capable policy, no row could pass the check below, so the material
        // query is skipped.
        if (downloadPolicies.Count == 0)
            return Array.Empty<DownloadableCertificateBundle>();

        var materialRows = await AgentCertificateMaterialVisibility.ListMaterialRowsForAgentAsync(
                db,
                clientId,
                this,
                ct)
            .ConfigureAwait(false);
        // Latest expiry comes first, then latest creation. The loop keeps this order, so the
        // returned list follows it too.
        materialRows = materialRows
            .OrderByDescending(m => m.NotAfterUtc)
            .ThenByDescending(m => m.CreatedAtUtc)
            .ToList();

        var primaryNames = materialRows.Select(m => m.PrimaryDNSName).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var issuedDomains = await db.ManagedCertificates.AsNoTracking()
            .Where(c => primaryNames.Contains(c.PrimaryDNSName))
            .Select(c => new { c.PrimaryDNSName, c.IdDNSDomain })
            .ToListAsync(ct)
            .ConfigureAwait(false);
        // Lookup from DNS name to DNS domain id, with keys compared without regard to case.
        var domainByName = issuedDomains.ToDictionary(c => c.PrimaryDNSName, c => c.IdDNSDomain, StringComparer.OrdinalIgnoreCase);

        var list = new List<DownloadableCertificateBundle>();
        foreach (var m in materialRows)
        {
            // When no managed certificate has this name, idDNSDomain stays null, and any policy
            // scoped to a DNS domain rejects the row.
            domainByName.TryGetValue(m.PrimaryDNSName, out var idDNSDomain);
            var subject = new CertificateSubjectRequest
            {
                PrimaryDNSName = m.PrimaryDNSName,
                IdDNSDomain = idDNSDomain,
            };
            // Priority plays no part here: one matching download policy is enough.
            if (!downloadPolicies.Any(p => MatchesSubject(p, subject)))
                continue;

            list.Add(new DownloadableCertificateBundle
            {
                RequestId = m.IdCertificateRequest,
                PrimaryDNSName = m.PrimaryDNSName,
                NotAfterUtc = m.NotAfterUtc,
                CreatedAtUtc = m.CreatedAtUtc,
                KeySource = m.KeySource,
                KeyAlgorithm = m.KeyAlgorithm,
                IssuedSubject = IssuedSubjectSerialization.Deserialize(m.IssuedSubjectJson),
                CertificateThumbprintSha256 = m.CertificateThumbprintSha256,
            });
        }

        return list;
    }

    private static async Task<IReadOnlyList<CertificatePolicyEntity>> LoadDownloadPoliciesAsync(
        AlreLioDbContext db,
        Guid clientId,
        CancellationToken ct)
    {
        var now = DateTime.UtcNow;
        // The Download bit is filtered in the query itself, and no ordering is applied because
        // callers only need any match.
        return await CertificatePolicyGrantQuery.ActiveGrantsForAgent(db, clientId, now)
            .Join(db.CertificatePolicies.AsNoTracking().Where(p =>
                    p.Enabled &&
                    p.DeletedAt == null &&
                    (p.AllowedActions & CertificatePolicyActionKind.Download) == CertificatePolicyActionKind.Download),
                g => g.IdCertificatePolicy,
                p => p.Id,
                (g, p) => p)
            .ToListAsync(ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Every scope criterion that is set must hold. A policy with no exact name, domain or pattern
    /// set matches any non-wildcard name.
    /// </summary>
    private static bool MatchesSubject(CertificatePolicyEntity policy, CertificateSubjectRequest subject)
    {
        if (!string.IsNullOrWhiteSpace(policy.PrimaryDNSNameExact))
        {
            // Only the policy value is trimmed, not the subject name, and the comparison ignores
            // case.
            if (!string.Equals(policy.PrimaryDNSNameExact.Trim(), subject.PrimaryDNSName, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        if (policy.IdDNSDomain.HasValue)
        {
            if (!subject.IdDNSDomain.HasValue || policy.IdDNSDomain.Value != subject.IdDNSDomain.Value)
                return false;
        }

        if (!string.IsNullOrWhiteSpace(policy.DNSNamePattern))
        {
            // Glob to regex: "*.example.com" is escaped to "\*\.example\.com", then becomes
            // "^.*\.example\.com$". Because "*" maps to ".*", it also spans dots
            // ("a.b.example.com") and matches empty text (".example.com").
            var pattern = "^" + Regex.Escape(policy.DNSNamePattern.Trim()).Replace("\\*", ".*", StringComparison.Ordinal) + "$";
            if (!Regex.IsMatch(subject.PrimaryDNSName, pattern, RegexOptions.IgnoreCase))
                return false;
        }

        // A subject containing '*' also needs WildcardAllowed, even when every other criterion
        // already matched.
        if (subject.PrimaryDNSName.Contains('*', StringComparison.Ordinal) && !policy.WildcardAllowed)
            return false;

        return true;
    }

    private static PolicyDecision Deny(string reason) => new()
    {
        Allowed = false,
        DenyReason = reason,
    };

    /// <summary>
    /// Only single actions have names. A combined flags value falls through to "this action".
    /// </summary>
    private static string FormatAction(CertificatePolicyActionKind action) => action switch
    {
        CertificatePolicyActionKind.Download => "download",
        CertificatePolicyActionKind.Issue => "issue",
        CertificatePolicyActionKind.Renew => "renew",
        _ => "this action",
    };
}
