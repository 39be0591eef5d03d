/*
 * Builds the certificate record used to issue a certificate for a requested name, and turns
 * issuance failures into short messages. ResolveForIssuance first looks for a configured
 * certificate for the exact name. Failing that, it merges a new record with a parent DNS domain
 * found by ResolveParentDNSDomain. Otherwise it builds a bare record whose parent is inferred from
 * the name. DescribeIssuanceFailure passes any non-blank detail to the API error mapper and
 * otherwise returns a generic text.
 */
using AlreLio.Shared.Api;
using AlreLio.Shared.Configuration;

namespace AlreLio.Shared.Persistence.Certificate;

/// <summary>
/// Resolves managed certificate bindings for issuance and describes failures in stable operator-facing terms.
/// </summary>
public static class CertificateIssuanceBindingSupport
{
    /// <summary>
    /// Resolves the managed certificate record used for issuance.
    /// </summary>
    public static EffectiveTlsCertificate ResolveForIssuance(AppConfig config, CertificateSubjectRequest subject, PolicyDecision policyDecision)
    {
        string primaryDNSName = subject.PrimaryDNSName;
        // An exact match is returned as it stands, and the subject's alternative names are not
        // applied to it.
        EffectiveTlsCertificate? exact = config.TryResolveEffectiveTlsCertificate(primaryDNSName);
        if (exact is not null)
        {
            return exact;
        }

        ManagedDNSDomain? parentDNSDomain = ResolveParentDNSDomain(config, subject, policyDecision);
        if (parentDNSDomain is not null)
        {
            // If the subject lists no alternative names, only the primary name is used, so the
            // list is never empty. For example, "a.example.com" with no alternative names gives
            // ["a.example.com"].
            return EffectiveTlsCertificate.Merge(
                parentDNSDomain,
                new ManagedCertificate
                {
                    PrimaryDNSName = primaryDNSName,
                    SubjectAlternativeNames = subject.SubjectAlternativeNames.Count > 0
                        ? subject.SubjectAlternativeNames.ToList()
                        : [primaryDNSName]
                });
        }

        // If no parent zone can be inferred, the name itself is used as the parent name.
        string? parentName = CertificateSubjectRequestBuilder.InferParentZoneName(primaryDNSName) ?? primaryDNSName;
        return new EffectiveTlsCertificate
        {
            PrimaryDNSName = primaryDNSName,
            ParentDNSDomainName = parentName,
            SubjectAlternativeNames = subject.SubjectAlternativeNames.Count > 0
                ? subject.SubjectAlternativeNames.ToList()
                : [primaryDNSName]
        };
    }

    /// <summary>
    /// Maps validation or issuance errors to a short, stable message for API and UI consumers.
    /// </summary>
    public static string DescribeIssuanceFailure(string primaryDNSName, string? detail = null)
    {
        // Detail that is null, empty or only whitespace counts as absent and yields the generic
        // message.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            return ManagementApiErrors.MapIssuanceFailure(detail);
        }

        return $"Certificate issuance for \"{primaryDNSName}\" could not be completed. " +
               "Check CA profile backends and DNS provider configuration.";
    }

    private static ManagedDNSDomain? ResolveParentDNSDomain(AppConfig config, CertificateSubjectRequest subject, PolicyDecision policyDecision)
    {
        // Lookup goes in order: the policy's domain id, then the subject's id, then a match by DNS
        // name. An id that matches no configured domain falls through to the next step rather than
        // failing.
        if (policyDecision.IdDNSDomain is { } policyId)
        {
            ManagedDNSDomain? fromPolicy = config.DNSDomains.FirstOrDefault(d => d.Id == policyId);
            if (fromPolicy is not null)
            {
                return fromPolicy;
            }
        }

        if (subject.IdDNSDomain is { } subjectId)
        {
            ManagedDNSDomain? fromSubject = config.DNSDomains.FirstOrDefault(d => d.Id == subjectId);
            if (fromSubject is not null)
            {
                return fromSubject;
            }
        }

        return CertificateSubjectRequestBuilder.FindDNSDomainForDNSName(config, subject.PrimaryDNSName);
    }
}
