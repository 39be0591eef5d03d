/*
 * Decides whether a WHOIS reply says the domain is not registered. The lowercased text must
 * contain a not-found phrase and must also look like a registry answer. It does so by naming the
 * domain or by carrying a domain, registrar or expiry label. Blank text never counts as not found.
 */
namespace AlreLio.DomainRegistration.Registry.Whois;

using AlreLio.DomainRegistration.Registry;

internal static class WhoisNotFoundDetector
{
    private static readonly string[] NotFoundTokens =
    [
        "no match",
        "not found",
        "no entries found",
        "no data found",
        "status: free",
        "domain not found",
        "object does not exist",
        "no such domain"
    ];

    public static bool IsDomainNotFound(string rawText, string normalizedDnsName)
    {
        if (string.IsNullOrWhiteSpace(rawText))
        {
            return false;
        }

        var normalized = rawText.ToLowerInvariant();
        if (!NotFoundTokens.Any(token => normalized.Contains(token, StringComparison.Ordinal)))
        {
            return false;
        }

        return LooksLikeRegistrationRegistryResponse(normalized, normalizedDnsName);
    }

    private static bool LooksLikeRegistrationRegistryResponse(string normalized, string normalizedDnsName)
    {
        // The name is matched ordinally against text that has been lowercased, so it only matches
        // if it is already in lower case.
        if (normalized.Contains(normalizedDnsName))
        {
            return true;
        }

        if (normalized.Contains("expire-date") ||
            normalized.Contains("registry expiry date") ||
            normalized.Contains("paid-till"))
        {
            return true;
        }

        if (normalized.Contains("registrar:") ||
            normalized.Contains("sponsoring registrar:") ||
            normalized.Contains("registrar name:"))
        {
            return true;
        }

        return normalized.Contains("domain name:");
    }
}
