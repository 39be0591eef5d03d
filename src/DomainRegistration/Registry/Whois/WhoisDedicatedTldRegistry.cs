/*
 * Holds the TLDs that have a dedicated WHOIS parser. The check trims its input, compares
 * case-insensitively and returns false for null or blank input.
 */
namespace AlreLio.DomainRegistration.Registry.Whois;

public static class WhoisDedicatedTldRegistry
{
    public static readonly IReadOnlySet<string> TierBTlds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "de",
        "it",
        "eu",
        "es",
        "ch",
        "cn",
        "jp",
        "us",
        "io"
    };

    public static bool HasDedicatedParser(string? tld)
        => !string.IsNullOrWhiteSpace(tld) && TierBTlds.Contains(tld.Trim());
}
