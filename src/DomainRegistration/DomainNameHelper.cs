/*
 * Canonicalizes DNS names for lookups and pulls out the last label as the TLD.
 */
namespace AlreLio.DomainRegistration;

public static class DomainNameHelper
{
    public static string NormalizeDnsName(string dnsName)
    {
        if (string.IsNullOrWhiteSpace(dnsName))
        {
            throw new ArgumentException("dnsName is required.", nameof(dnsName));
        }

        return dnsName.Trim().TrimEnd('.').ToLowerInvariant();
    }

    public static string ExtractTld(string normalizedDnsName)
    {
        // Only the last label is taken, so "a.co.uk" gives "uk"; a name with no dot, or ending in
        // a dot, gives an empty string.
        var index = normalizedDnsName.LastIndexOf('.');

        if (index < 0 || index == normalizedDnsName.Length - 1)
        {
            return string.Empty;
        }

        return normalizedDnsName[(index + 1)..];
    }
}
