/*
 * Builds certificate subject requests from configuration: a configured effective TLS certificate
 * binding supplies the names and parent domain, and otherwise the DNS name alone is mapped to a
 * managed DNS domain. Domain lookup prefers the longest configured domain the name equals or ends
 * with, then falls back to the zone left after dropping the first label. All name comparisons
 * ignore case.
 */
using AlreLio.Shared.Configuration;
using AlreLio.Shared.Persistence.Requests;

namespace AlreLio.Shared.Persistence.Certificate;

public static class CertificateSubjectRequestBuilder
{
    public static CertificateSubjectRequest FromBinding(AppConfig config, EffectiveTlsCertificate binding)
        => new()
        {
            PrimaryDNSName = binding.PrimaryDNSName,
            SubjectAlternativeNames = binding.SubjectAlternativeNames,
            IdDNSDomain = ResolveDomainId(config, binding.ParentDNSDomainName)
        };

    public static CertificateSubjectRequest FromPrimaryDNSName(AppConfig config, string primaryDNSName)
    {
        var binding = config.FindEffectiveTlsCertificate(primaryDNSName);
        if (binding is not null)
            return FromBinding(config, binding);

        // Without a binding, SubjectAlternativeNames stays unset and the domain comes from suffix
        // matching rather than a parent name.
        return new CertificateSubjectRequest
        {
            PrimaryDNSName = primaryDNSName,
            IdDNSDomain = ResolveDomainIdForDNSName(config, primaryDNSName)
        };
    }

    /// <summary>
    /// Unlike FromPrimaryDNSName, gives null instead of a bare request when no binding exists.
    /// </summary>
    public static CertificateSubjectRequest? TryFromPrimaryDNSName(AppConfig config, string primaryDNSName)
    {
        var binding = config.FindEffectiveTlsCertificate(primaryDNSName);
        return binding is not null
            ? FromBinding(config, binding)
            : null;
    }

    public static Guid? ResolveDomainId(AppConfig config, string parentDNSName)
        => config.DNSDomains.FirstOrDefault(d => string.Equals(d.DNSName, parentDNSName, StringComparison.OrdinalIgnoreCase))?.Id;

    public static Guid? ResolveDomainIdForDNSName(AppConfig config, string DNSName)
        => FindDNSDomainForDNSName(config, DNSName)?.Id;

    public static ManagedDNSDomain? FindDNSDomainForDNSName(AppConfig config, string DNSName)
    {
        ManagedDNSDomain? best = null;
        foreach (var domain in config.DNSDomains)
        {
            if (!MatchesDNSDomain(DNSName, domain.DNSName))
                continue;
            // The longest match wins: for "a.b.example.com", a domain "b.example.com" beats
            // "example.com".
            if (best is null || domain.DNSName.Length > best.DNSName.Length)
                best = domain;
        }

        if (best is not null)
            return best;

        var inferredZone = InferParentZoneName(DNSName);
        if (inferredZone is null)
            return null;

        return config.DNSDomains.FirstOrDefault(d =>
            string.Equals(d.DNSName, inferredZone, StringComparison.OrdinalIgnoreCase));
    }

    public static string? InferParentZoneName(string DNSName)
    {
        var trimmed = DNSName.Trim().TrimEnd('.');
        var firstDot = trimmed.IndexOf('.');
        if (firstDot <= 0 || firstDot >= trimmed.Length - 1)
            return null;
        return trimmed[(firstDot + 1)..];
    }

    public static bool MatchesDNSDomain(string DNSName, string domainDNSName)
    {
        if (string.Equals(DNSName, domainDNSName, StringComparison.OrdinalIgnoreCase))
            return true;
        // The leading dot stops "badexample.com" from matching "example.com".
        return DNSName.EndsWith($".{domainDNSName}", StringComparison.OrdinalIgnoreCase);
    }
}
