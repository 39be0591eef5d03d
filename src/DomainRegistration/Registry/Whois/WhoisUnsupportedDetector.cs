/*
 * Flags WHOIS replies that carry no registration answer for the domain. This covers blank text,
 * known unsupported-TLD phrases, and an IANA reply that describes only the TLD. Matching is done
 * on the lowercased text.
 */
namespace AlreLio.DomainRegistration.Registry.Whois;

internal static class WhoisUnsupportedDetector
{
    private static readonly string[] UnsupportedTokens =
    [
        "tld is not supported",
        "whois server not found",
        "no whois service",
        "not delegated",
        "domain name not supported"
    ];

    public static bool IsUnsupportedRegistryResponse(string rawText)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return true;
        }

        var normalized = rawText.ToLowerInvariant();
        if (UnsupportedTokens.Any(token => normalized.Contains(token, StringComparison.Ordinal)))
        {
            return true;
        }

        return IsIanaTldOnlyResponse(normalized);
    }

    /// <summary>
    /// whois.iana.org returns Source/Domain/Registrar metadata for the TLD when no delegation exists.
    /// Treat it as unsupported instead of a registered domain.
    /// </summary>
    private static bool IsIanaTldOnlyResponse(string normalized)
    {
        if (!normalized.Contains("source:") || !normalized.Contains("iana"))
        {
            return false;
        }

        // An IANA-sourced reply still counts as a real record when it has a registrar IANA id, an
        // expiry label or "domain name:". It is flagged only when, lacking those, it has a
        // "domain:" line.
        if (normalized.Contains("registrar iana id") ||
            normalized.Contains("expire-date") ||
            normalized.Contains("registry expiry date") ||
            normalized.Contains("paid-till") ||
            normalized.Contains("domain name:"))
        {
            return false;
        }

        return normalized.Contains("domain:");
    }
}
